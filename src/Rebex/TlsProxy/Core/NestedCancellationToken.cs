using System.Threading;

namespace Rebex.TlsProxy.Core;

/// <summary>
/// Represents a nestable, custom cancellation token.
/// </summary>
public sealed class NestedCancellationToken
{
	private readonly CancellationToken rootToken;
	private NestedCancellationToken parent;

	private CancellationToken Token => rootToken;

	private NestedCancellationToken Parent
	{
		get => parent;
		set => parent = value;
	}

	/// <summary>
	/// Gets a value indicating whether the operation has been canceled.
	/// </summary>
	public bool IsCanceled => Token.IsCancellationRequested || (Parent != null && Parent.IsCanceled);

	/// <summary>
	/// Initializes a new instance of the <see cref="NestedCancellationToken"/> class.
	/// </summary>
	/// <param name="token">The root cancellation token.</param>
	public NestedCancellationToken(CancellationToken token)
	{
		rootToken = token;
	}

	/// <summary>
	/// Makes a new child <see cref="NestedCancellationToken"/> by nesting the given cancellation token.
	/// </summary>
	/// <param name="token">The cancellation token to nest.</param>
	/// <returns>A new child <see cref="NestedCancellationToken"/>.</returns>
	public NestedCancellationToken CreateChild(CancellationToken token)
	{
		NestedCancellationToken child = new NestedCancellationToken(token);
		// The parent link is set only here, so a token created directly from the constructor is
		// always a root.
		child.Parent = this;
		return child;
	}
}
