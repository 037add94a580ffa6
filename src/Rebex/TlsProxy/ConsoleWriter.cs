using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Rebex.TlsProxy
{
	/// <summary>
	/// ConsoleWriter.
	/// </summary>
	public static class ConsoleWriter
	{
		/// <summary>
		/// Standard console color.
		/// </summary>
		private const ConsoleColor StandardColor = ConsoleColor.White;

		/// <summary>
		/// Highlighted console color.
		/// </summary>
		private const ConsoleColor HighlightColor = ConsoleColor.Yellow;

		private static (int, int) CursorPosition
		{
			get
			{
				return (Console.CursorLeft, Console.CursorTop);
			}
			set
			{
				(var x, var y) = value;
				Console.CursorLeft = x;
				Console.CursorTop = y;
			}
		}
		private static int LineWidth => Console.WindowWidth - 10;

		#region Input

		/// <summary>
		/// Reads yes or no from the console.
		/// </summary>
		/// <param name="question">Yes or no question.</param>
		/// <param name="defaultAnswer">Default answer or<c>null</c>, if no default answer is defined.</param>
		/// <returns>Value of the answer.</returns>
		public static bool ReadYesNo(string question, bool? defaultAnswer = null)
		{
			// The uppercase letter marks the default; with no default both letters stay lowercase.
			string y = defaultAnswer.HasValue && defaultAnswer.Value ? "Y" : "y";
			string n = !defaultAnswer.HasValue || defaultAnswer.Value ? "n" : "N";

			StandardColor.Write($"{question} ({y}/{n})? ");

			while (true)
			{
				switch (Console.ReadKey(true).Key)
				{
					case ConsoleKey.Y:
						HighlightColor.WriteLine("Yes");
						return true;
					case ConsoleKey.N:
						HighlightColor.WriteLine("No");
						return false;
					// Enter is ignored when no default exists, so the loop waits for Y or N.
					case ConsoleKey.Enter:
						if (defaultAnswer != null)
						{
							HighlightColor.WriteLine(defaultAnswer.Value ? "Yes" : "No");
							return defaultAnswer.Value;
						}
						break;
				}
			}
		}

		/// <summary>
		/// Reads a password from the console.
		/// </summary>
		/// <param name="prompt">Prompt text.</param>
		/// <returns>The entered password.</returns>
		public static string PromptForPassword(string prompt)
		{
			StandardColor.Write(prompt);
			Console.Write(' ');
			return ReadMasked('*');
		}

		/// <summary>
		/// Reads a value from the console.
		/// </summary>
		/// <param name="prompt">Prompt text.</param>
		/// <param name="defaultValue">Default value or null, if no default value is available.</param>
		/// <returns>The entered value.</returns>
		public static string ReadValue(string prompt, string defaultValue = null)
		{
			string suffix = defaultValue != null ? $"(default: {defaultValue}): " : ": ";

			StandardColor.Write("{0}", $"{prompt} {suffix}");

			(var left, var top) = CursorPosition;
			string answer = Console.ReadLine();
			if (string.IsNullOrWhiteSpace(answer) && defaultValue != null)
			{
				CursorPosition = (left, top);
				HighlightColor.WriteLine("{0}", defaultValue);
				return defaultValue;
			}
			return answer;
		}

		#endregion // Input

		#region Progress

		/// <summary>
		/// Does the specified action while displaying a progress indicator.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="action">The action.</param>
		public static void RunActionWithoutSpinner(string message, Action action)
		{
			// Runs without the spinner (useTask true) but still prints the dotted line and OK or
			// FAILED.
			RunWithProgress(message, () => { action(); return 0; }, _ => (ConsoleColor.Green, "OK"), true);
		}

		/// <summary>
		/// Does the specified action while displaying a progress indicator.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="action">The action.</param>
		public static void RunActionWithProgress(string message, Action action)
		{
			RunCheckWithProgress(message, () => { action(); return 0; });
		}

		/// <summary>
		/// Does the specified function while displaying a progress indicator, which ends with OK.
		/// </summary>
		/// <typeparam name="T">The type of the value returned from the function.</typeparam>
		/// <param name="message">The message.</param>
		/// <param name="function">The function.</param>
		/// <param name="validator">The result validator, or <c>null</c> for no result validator (the operation cannot fail).</param>
		public static T RunCheckWithProgress<T>(string message, Func<T> function, Predicate<T> validator = null)
		{
			return RunWithProgress(message, function, t =>
				validator != null && !validator(t)
					? (ConsoleColor.Red, "FAILED")
					: (ConsoleColor.Green, "OK"));
		}

		/// <summary>
		/// Does the specified function while displaying a progress indicator, which ends with OK.
		/// </summary>
		/// <typeparam name="T">The type of the value returned from the function.</typeparam>
		/// <param name="message">The message.</param>
		/// <param name="function">The function.</param>
		/// <param name="result">The result.</param>
		public static T RunWithProgressResult<T>(string message, Func<T> function, Func<T, (ConsoleColor, string)> result)
		{
			return RunWithProgress(message, function, result);
		}

		/// <summary>
		/// Does the specified function while displaying a progress indicator.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="function">The function.</param>
		/// <param name="result">The result.</param>
		private static T RunWithProgress<T>(string message, Func<T> function, Func<T, (ConsoleColor, string)> result, bool useTask = false)
		{
			// The dots pad the message to LineWidth-1, leaving room for the status at the saved
			// cursor position.
			var oldColor = Console.ForegroundColor;
			Console.CursorVisible = false;
			Console.Write((message + " ").PadRight(LineWidth - 1, '.') + " ");

			var cts = new CancellationTokenSource();
			var p = CursorPosition;

			try
			{
				T value;
				// The spinner task is started without awaiting; cancelling the token in finally
				// stops it after the function returns or throws.
				if (!useTask)
					ShowSpinnerAsync(cts.Token, p);
				try
				{
					// Output from the function goes on following lines, while the status is
					// written back at the saved position.
					Console.WriteLine();
					value = function();
				}
				finally
				{
					cts.Cancel();
				}

				(var color, var endMessage) = result(value);

				RunAtPosition(p, () => color.Write($"[{endMessage}]"));
				return value;
			}
			catch
			{
				Console.ForegroundColor = ConsoleColor.Red;
				RunAtPosition(p, () => Console.Write("[FAILED]"));
				throw;
			}
			finally
			{
				Console.ForegroundColor = oldColor;
				Console.CursorVisible = true;
			}
		}

		/// <summary>
		/// Write text using a specfic color.
		/// </summary>
		/// <param name="color">The color.</param>
		/// <param name="format">The format.</param>
		/// <param name="parameters">The parameters.</param>
		public static void Write(this ConsoleColor color, string format, params object[] parameters)
		{
			RunInColor(color, () => Console.Write(format, parameters));
		}

		/// <summary>
		/// Write line using a specfic color.
		/// </summary>
		/// <param name="color">The color.</param>
		/// <param name="format">The format.</param>
		/// <param name="parameters">The parameters.</param>
		public static void WriteLine(this ConsoleColor color, string format, params object[] parameters)
		{
			RunInColor(color, () => Console.WriteLine(format, parameters));
		}

		/// <summary>
		/// Reads a password from the console.
		/// </summary>
		/// <param name="mask">Password mask (displayed symbol).</param>
		/// <returns>The entered password.</returns>
		private static string ReadMasked(char mask)
		{
			var result = new StringBuilder();

			while (true)
			{
				var keyInfo = Console.ReadKey(true);
				switch (keyInfo.Key)
				{
					case ConsoleKey.Enter:
						Console.WriteLine();
						return result.ToString();
					case ConsoleKey.Backspace:
					// Left arrow acts like Backspace: it removes the last character instead of
					// moving within the text.
					case ConsoleKey.LeftArrow:
						if (result.Length > 0)
						{
							result.Length--;
							Console.CursorLeft--;
							Console.Write(' ');
							Console.CursorLeft--;
						}
						break;
					default:
						// Keys with no character, such as function keys, are ignored rather than
						// appended.
						if (keyInfo.KeyChar != 0)
						{
							result.Append(keyInfo.KeyChar);
							Console.Write(mask);
						}
						break;
				}
			}
		}

		private static async Task ShowSpinnerAsync(CancellationToken cancellationToken, (int left, int top) cursorPosition)
		{
			var spinnerChars = "|/-\\";
			int i = 0;
			Console.Write(spinnerChars[i]);
			// The loop checks the token before each redraw; cancelling during Task.Delay ends the
			// task with a cancellation exception that nobody observes.
			while (!cancellationToken.IsCancellationRequested)
			{
				RunAtPosition(cursorPosition, () => Console.Write(spinnerChars[i]));
				i = (i + 1) % spinnerChars.Length;
				await Task.Delay(100, cancellationToken).ConfigureAwait(false);
			}
		}

		#endregion // Progress

		#region Helpers

		/// <summary>
		/// Runs the action and always calls onCanceled afterwards, and also when Ctrl+C is pressed
		/// meanwhile, so console state is restored either way.
		/// </summary>
		public static void RunWithCleanup(Action onCanceled, Action action)
		{
			ConsoleCancelEventHandler handler = (sender, e) => onCanceled();
			Console.CancelKeyPress += handler;
			try
			{
				action();
			}
			finally
			{
				Console.CancelKeyPress -= handler;
				onCanceled();
			}
		}

		/// <summary>
		/// Restores the previous foreground color even if the action throws or the user presses
		/// Ctrl+C.
		/// </summary>
		public static void RunInColor(ConsoleColor color, Action action)
		{
			var oldColor = Console.ForegroundColor;
			RunWithCleanup(() => Console.ForegroundColor = oldColor, () =>
			{
				Console.ForegroundColor = color;
				action();
			});
		}

		/// <summary>
		/// Writes at a given cursor position, then puts the cursor back where it was.
		/// </summary>
		private static void RunAtPosition((int left, int top) p, Action action)
		{
			var pos = CursorPosition;
			RunWithCleanup(() => CursorPosition = pos, () =>
			{
				CursorPosition = p;
				action();
			});
		}

		#endregion // Helpers
	}
}
