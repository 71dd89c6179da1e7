/*
 * Cleans raw text: empty or whitespace-only input gives an empty string, line endings become "\n",
 * hyphenated line breaks rejoin, single breaks become spaces, spacing collapses.
 */
using System.Text.RegularExpressions;
namespace ScreenReaderTool;
internal static class TextCleaner
{
 public static string Clean(string value){
  if(string.IsNullOrWhiteSpace(value))return string.Empty;
  string text=value.Replace("\r\n","\n").Replace('\r','\n');
  text=Regex.Replace(text,@"(?<=\p{L})-\n(?=\p{Ll})",string.Empty);
  // A line break after .!?:; stays a break, so sentence-ending lines keep their breaks.
  text=Regex.Replace(text,@"(?<![.!?:;])\n(?!\n)"," ");
  text=Regex.Replace(text,@"\n{2,}","\n\n");
  text=Regex.Replace(text,@"[ \t]{2,}"," ");
  text=Regex.Replace(text,@"\s+([,.;:!?])","$1");
  return text.Trim();
 }
}
