using System;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Service.Security;

namespace Rebex.TlsProxy
{
	public sealed class ConsoleInputTools
	{
		#region Win32 API helper functions

		[DllImport("shell32.dll", SetLastError = true)]
		private static extern IntPtr CommandLineToArgvW(
			[MarshalAs(UnmanagedType.LPWStr)] string lpCmdLine, out int pNumArgs);

		/// <summary>
		/// Converts command line to array of arguments. 
		/// Adaptation of Windows System Function CommandLineToArgvW.
		/// </summary>
		/// <param name="commandLine">The command line.</param>
		public static string[] CommandLineToArgs(string commandLine)
		{
			int argc;
			// The returned block is one allocation holding both the pointer array and the strings,
			// so one FreeHGlobal frees all of it; no string may be read after that.
			var argv = CommandLineToArgvW(commandLine, out argc);
			// A zero pointer means the call failed; Win32Exception picks up the last error set by
			// the call.
			if (argv == IntPtr.Zero)
				throw new Win32Exception();
			try
			{
				var args = new string[argc];
				for (var i = 0; i < args.Length; i++)
				{
					// argv is an array of pointers, so entry i lies at offset i times the pointer
					// size.
					var p = Marshal.ReadIntPtr(argv, i * IntPtr.Size);
					args[i] = Marshal.PtrToStringUni(p);
				}

				return args;
			}
			finally
			{
				Marshal.FreeHGlobal(argv);
			}
		}

		#endregion // Win32 API helper functions

		#region Interactivity
		/// <summary>
		/// Reads a password to standard input with asking confirmation
		/// </summary>
		/// <param name="firstTry">Prompt for the first password</param>
		/// <param name="confirmTry">Prompt for the confirmation</param>
		/// <param name="match">Message to display if passwords don't match</param>
		/// <returns>Password or null if user could not type the same password twice. Takes the nullability into account.</returns>
		public static string PromptForPasswordWithConfirmation(string firstTry = "Enter password: ", string confirmTry = "Retype password: ", string match = "Passwords do not match!")
		{
			// Both prompts are right-aligned to the longer one so the input columns line up.
			int padTo = Math.Max(firstTry.Length, confirmTry.Length);

			Console.Write(firstTry.PadLeft(padTo));
			string password = ReadPassword();

			Console.Write(confirmTry.PadLeft(padTo));
			string confirmedPassword = ReadPassword();

			// Returns null on mismatch without retrying; callers must handle null.
			if (password == confirmedPassword)
				return password;

			Console.WriteLine(match);
			return null;
		}

		/// <summary>
		/// Reads a password to standard input
		/// </summary>
		public static string ReadPassword()
		{
			// When the check passes, a preset value is returned and the console is not read at
			// all.
			if (ElevationTools.IsRunContext(RunContext.NoConsoleInput)) return ElevationTools.PresetPassword;
			StringBuilder pass = new StringBuilder();
			while (true)
			{
				ConsoleKeyInfo key;
				try
				{
					key = Console.ReadKey(true);
				}
				catch (InvalidOperationException ex)
				{
					Console.WriteLine();
					throw ExceptionExtensions.LogAsError(new InvalidOperationException("Unable to read from console - try using winpty.", ex));
				}

				switch (key.Key)
				{
					case ConsoleKey.Backspace:
						if (pass.Length > 0)
						{
							Console.Write("\b \b");
							pass.Length--;
						}
						break;
					case ConsoleKey.Enter:
						Console.WriteLine();
						return pass.ToString();
					// Every other key, including ones with no character, is appended and echoed as
					// an asterisk.
					default:
						Console.Write('*');
						pass.Append(key.KeyChar);
						break;
				}
			}
		}
		#endregion // Interactivity
	}
}
