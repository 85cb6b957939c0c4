/*
 * Sets one key in one section of a UTF-8 INI file by reading every line, editing the list and
 * writing the whole file back.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SelreTo
{
    //ini文件读写(托管实现)
    public class INIClass
    {
        public string inipath;

        public INIClass(string INIPath)
        {
            inipath = INIPath;
        }

        public void IniWriteValue(string Section, string Key, string Value)
        {
            List<string> lines = File.Exists(inipath) ? new List<string>(File.ReadAllLines(inipath, Encoding.UTF8)) : new List<string>();
            // The section match ignores surrounding spaces but is case-sensitive; a missing file
            // or section appends "[Section]" and the key at the end.
            int sectionLine = lines.FindIndex(l => l.Trim() == "[" + Section + "]");
            if (sectionLine < 0)
            {
                lines.Add("[" + Section + "]");
                lines.Add(Key + "=" + Value);
            }
            else
            {
                int i = sectionLine + 1;
                // The scan stops at the next line starting with '[', so a new key lands at the end
                // of its own section; e.g. with [A], x=1, [B], setting y=2 in A gives [A], x=1,
                // y=2, [B].
                while (i < lines.Count && !lines[i].Trim().StartsWith("["))
                {
                    // Compares the trimmed text before the first '='; only the first matching key
                    // in the section is replaced.
                    if (lines[i].Split('=')[0].Trim() == Key)
                    {
                        lines[i] = Key + "=" + Value;
                        File.WriteAllLines(inipath, lines, Encoding.UTF8);
                        return;
                    }
                    i++;
                }
                lines.Insert(i, Key + "=" + Value);
            }
            File.WriteAllLines(inipath, lines, Encoding.UTF8);
        }
    }
}
