/*
 * Holds an int in an immutable class that converts implicitly to and from int. The parameterless
 * constructor gives 0.
 */
namespace Rebex.TlsProxy;

public class IntWrapper
{
    readonly int value;

    public int Value => value;

    public IntWrapper() { }

    public IntWrapper(int value) => this.value = value;

    public static implicit operator int(IntWrapper v) => v.Value;

    public static implicit operator IntWrapper(int v) => new IntWrapper(v);

    public override string ToString() => Value.ToString();
}
