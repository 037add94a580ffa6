/*
 * Renders Markdown to a TextWriter line by line, keeping one flag for fenced code blocks. Each
 * line is tried in turn as a fence, a code line, a heading and a list item, and is otherwise
 * written as plain text; Inline strips the inline marks.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Rebex.TlsProxy.Util
{
	/// <summary>
	/// Writes a Markdown page as plain text: headings underlined, list items indented, code blocks indented,
	/// emphasis and code marks removed, links as "text (url)".
	/// </summary>
	public static class MarkdownConsole
	{
		public static void Render(string markdown, TextWriter output)
		{
			// A null writer falls back to the console.
			output ??= Console.Out;
			bool inCode = false;
			// Line endings are normalized to LF first, so CRLF input splits into the same lines.
			foreach (var rawLine in markdown.Replace("\r\n", "\n").Split('\n'))
			{
				var line = rawLine.TrimEnd();
				if (line.TrimStart().StartsWith("```"))
				{
					inCode = !inCode;
					continue;
				}
				if (inCode)
				{
					output.WriteLine("    " + line);
					continue;
				}

				var heading = Regex.Match(line, @"^(#{1,6})\s+(.*)$");
				if (heading.Success)
				{
					var text = Inline(heading.Groups[2].Value);
					output.WriteLine(text);
					// Only levels 1 and 2 are underlined, with '=' or '-' as long as the cleaned
					// text, e.g. "## Usage" gives "Usage" above "-----".
					if (heading.Groups[1].Length <= 2)
						output.WriteLine(new string(heading.Groups[1].Length == 1 ? '=' : '-', text.Length));
					continue;
				}

				var item = Regex.Match(line, @"^(\s*)[-*+]\s+(.*)$");
				if (item.Success)
				{
					output.WriteLine("  " + item.Groups[1].Value + "- " + Inline(item.Groups[2].Value));
					continue;
				}

				output.WriteLine(Inline(line));
			}
		}

		private static string Inline(string text)
		{
			text = Regex.Replace(text, @"\[([^\]]+)\]\(([^)]+)\)", "$1 ($2)");
			// Removes bold marks only, both ** and __; single * or _ stay in the text.
			text = Regex.Replace(text, @"(\*\*|__)(.+?)\1", "$2");
			return text.Replace("`", "");
		}
	}
}
