/*
 * Decides whether a file-system path should be excluded by testing it against five lower-cased
 * rule lists read from an XML file: file attributes, extensions, substrings, prefixes and
 * suffixes. Construction sets the config path and runs Init, which reads the file through LoadXml,
 * ReadXml and GetValues and then sorts every list. Each entry is inserted at the position a binary
 * search reports, and only when that search does not find it already. Contain and start entries
 * that begin with a bracketed folder token are rewritten by ConvertSpecialPath into root-less
 * paths marked with a leading "[]". IsBlacklisted percent-decodes URI-style input and returns true
 * at the first rule family that matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;

using WDTransport.Factories;
using WDTransport.Functions;

namespace WDTransport.Helpers
{
  [XmlRoot("BaseBlacklist")]
  public class BaseBlacklist : IBlacklist, IXmlSerializable
  {
    /// <summary>
    /// These three imports serve only GetRecycleBin, which reads a localized string resource out of
    /// Shell32.dll.
    /// </summary>
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr LoadLibrary(string lpFileName);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    static extern int LoadString(IntPtr hInstance, uint uID, StringBuilder lpBuffer, int nBufferMax);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool FreeLibrary(IntPtr hModule);

    /// <summary>
    /// Read by LoadXml and overwritten by SaveXml.
    /// </summary>
    protected string _configPath = string.Empty;
    /// <summary>
    /// Holds ItemAttributes values as the enum's numeric value in string form, not its name, as
    /// written by AddToAttributes; IsBlacklistedAttribute and WriteXml turn them back into enum
    /// values with Enum.Parse.
    /// </summary>
    protected List<string> _attributes = new List<string>();
    /// <summary>
    /// Entries are stored lower-cased and kept sorted so the loaders and the checks can use
    /// BinarySearch; extension entries are compared with Path.GetExtension results, which include
    /// the leading dot.
    /// </summary>
    protected List<string> _extensions = new List<string>();
    protected List<string> _contains = new List<string>();
    protected List<string> _starts = new List<string>();
    protected List<string> _ends = new List<string>();

    /// <summary>
    /// Uses Plugins\BaseBlacklist.xml in the folder of the assembly that contains this class.
    /// </summary>
    public BaseBlacklist()
    {
      Assembly assembly = Assembly.GetExecutingAssembly();
      _configPath = Path.Combine(Path.GetDirectoryName(assembly.Location), @"Plugins\BaseBlacklist.xml");
      Init();
    }

    public BaseBlacklist(string configPath)
    {
      _configPath = configPath;
      Init();
    }

    /// <summary>
    /// Sorting after LoadXml gives BinarySearch an ordered list whatever order the file used. If
    /// the file is missing or unreadable, every list stays empty and IsBlacklisted returns false
    /// for every path.
    /// </summary>
    protected virtual void Init()
    {
      LoadXml();

      _attributes.Sort();
      _extensions.Sort();
      _contains.Sort();
      _starts.Sort();
      _ends.Sort();
    }

    #region IXmlSerializable
    public virtual XmlSchema GetSchema()
    {
      return null;
    }

    /// <summary>
    /// Walks every node and hands each element, at any depth, to GetValues. Container elements such
    /// as "extensions" match no case there and are passed over, so only element names and their
    /// value attributes matter, not their nesting.
    /// </summary>
    public virtual void ReadXml(XmlReader reader)
    {
      while (reader.Read())
      {
        if (XmlNodeType.Element == reader.NodeType)
        {
          GetValues(reader);
        }
      }
    }

    /// <summary>
    /// Writes one standalone document with a blacklist root and a plural container per list, for
    /// example &lt;extensions&gt;&lt;extension value=".tmp"/&gt;&lt;/extensions&gt;; ReadXml can
    /// read this back because it ignores the containers.
    /// </summary>
    public virtual void WriteXml(XmlWriter writer)
    {
      writer.WriteStartDocument(true);
      writer.WriteStartElement("blacklist");
      // Attributes are written by name, the form AddToAttributes reads back.
      WriteList(writer, _attributes.Select(a => Enum.Parse(typeof(ItemAttributes), a).ToString().ToLower()).ToList(), "attribute");
      WriteList(writer, _extensions, "extension");
      WriteList(writer, _contains, "contain");
      WriteList(writer, _starts, "start");
      WriteList(writer, _ends, "end");
      writer.WriteEndElement();
    }
    #endregion

    /// <summary>
    /// Replaces the rule file at _configPath with the current lists as indented UTF-8; any I/O or
    /// XML exception is swallowed, so the caller gets no sign of failure.
    /// </summary>
    protected virtual void SaveXml()
    {
      try
      {
        StreamWriter stream = new StreamWriter(_configPath, false, Encoding.UTF8);
        XmlTextWriter xmlWriter = new XmlTextWriter(stream);
        xmlWriter.Formatting = Formatting.Indented;
        XmlWriter writer = XmlWriter.Create(xmlWriter);

        WriteXml(writer);

        writer.Flush();
        xmlWriter.Flush();
        stream.Flush();
        stream.Close();
      }
      catch { }
    }

    /// <summary>
    /// Any exception, including a missing file, is swallowed, and entries read before the failure
    /// stay in the lists.
    /// </summary>
    protected virtual void LoadXml()
    {
      try
      {
        using (StreamReader stream = new System.IO.StreamReader(_configPath, Encoding.UTF8))
        {
          XmlTextReader xmlReader = new XmlTextReader(stream);

          ReadXml(xmlReader);
        }
      }
      catch { }
    }

    /// <summary>
    /// Picks the target list from the element name. Only contain and start values go through
    /// ConvertSpecialPath, so folder tokens in extension or end entries stay literal. Unknown names
    /// select no list and are ignored.
    /// </summary>
    protected virtual void GetValues(XmlReader reader)
    {
      List<string> list = null;
      bool convert = false;
      switch (reader.Name)
      {
        case "attribute":
          AddToAttributes(reader);
          break;
        case "extension":
          list = _extensions;
          break;
        case "contain":
          list = _contains;
          convert = true;
          break;
        case "start":
          list = _starts;
          convert = true;
          break;
        case "end":
          list = _ends;
          break;
      }

      if (null != list)
      {
        AddToList(reader, list, convert);
      }
    }

    /// <summary>
    /// Accepts only hidden, system, temporary and reparsepoint, in any letter case, and ignores any
    /// other value. The numeric string is inserted where BinarySearch reports it is missing, so a
    /// repeated attribute is stored once.
    /// </summary>
    protected virtual void AddToAttributes(XmlReader reader)
    {
      string value = reader.GetAttribute("value").ToLower();
      int attribute = -1;
      switch (value)
      {
        case "hidden":
          attribute = (int)ItemAttributes.Hidden;
          break;
        case "system":
          attribute = (int)ItemAttributes.System;
          break;
        case "temporary":
          attribute = (int)ItemAttributes.Temporary;
          break;
        case "reparsepoint":
          attribute = (int)ItemAttributes.ReparsePoint;
          break;
      }
      if (-1 != attribute)
      {
        string att = System.Convert.ToString(attribute);
        int index = _attributes.BinarySearch(att, StringComparer.InvariantCultureIgnoreCase);
        if (0 > index)
        {
          _attributes.Insert(~index, att);
        }
      }
    }

    /// <summary>
    /// The search is case-insensitive and lower-casing happens only on insert. For example,
    /// "Thumbs.db" is stored as "thumbs.db", and a later "THUMBS.DB" is found by the search and not
    /// added again.
    /// </summary>
    protected virtual void AddToList(XmlReader reader, List<string> list, bool convert)
    {
      string value = reader.GetAttribute("value");

      if (convert)
      {
        value = ConvertSpecialPath(value);
      }

      int index = list.BinarySearch(value, StringComparer.InvariantCultureIgnoreCase);
      if (0 > index)
      {
        list.Insert(~index, value.ToLower());
      }
    }

    /// <summary>
    /// Emits a container named name plus "s", holding one empty element per entry with the entry in
    /// its value attribute.
    /// </summary>
    protected virtual void WriteList(XmlWriter writer, List<string> list, string name)
    {
      writer.WriteStartElement(name + "s");
      for (int i = 0, c = list.Count; i < c; ++i)
      {
        writer.WriteStartElement(name);
        writer.WriteAttributeString("value", list[i]);
        writer.WriteEndElement();
      }
      writer.WriteEndElement();
    }

    /// <summary>
    /// Turns a value that starts with a bracketed token into a path relative to its root, marked
    /// with "[]". For example, with [ProgramFiles]\App on a machine where that folder is C:\Program
    /// Files, the key is [ProgramFiles] and the replacement gives C:\Program Files\App. GetPathRoot
    /// then returns C:\, removing it leaves Program Files\App, and the result is []Program
    /// Files\App. Values without a leading "[" or a closing "]" come back unchanged.
    /// </summary>
    protected virtual string ConvertSpecialPath(string value)
    {
      if (!value.StartsWith("["))
      {
        return value;
      }

      var index = value.IndexOf("]");
      if (0 > index)
      {
        return value;
      }

      var key = value.Substring(0, index + 1);

      string path = string.Empty;
      if (key.Contains("[CommonApplicationData]"))
      {
        path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
      }
      else if (key.Contains("[ProgramFiles]"))
      {
        path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
      }
      else if (key.Contains("[ProgramFilesx86]") && Environment.Is64BitOperatingSystem)
      {
        path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
      }
      else if (key.Contains("[Windows]"))
      {
        // Takes the parent of the System folder, for example C:\Windows\System32 gives C:\Windows.
        path = Environment.GetFolderPath(Environment.SpecialFolder.System);
        if (!string.IsNullOrEmpty(path))
        {
          path = Path.GetDirectoryName(path);
        }
      }
      else if (key.Contains("[SystemRoot]"))
      {
        path = Environment.GetFolderPath(Environment.SpecialFolder.System);
      }
      else if (key.Contains("[RecycleBin]"))
      {
        path = GetRecycleBin();
      }
      else if (key.Contains("[Root]"))
      {
        // Keeps only the drive of the System folder and drops its trailing separator, for example
        // C:\ becomes C:. [Root]\x therefore becomes C:\x before the root is stripped again below.
        path = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
        if (path.EndsWith(Path.DirectorySeparatorChar.ToString()))
        {
          path = path.TrimEnd(Path.DirectorySeparatorChar);
        }
      }

      // With an empty path the token stays, and GetPathRoot treats it as the root: [Other]\x gives
      // the root [Other]\ and ends as []x.
      path = string.IsNullOrEmpty(path) ? value : value.Replace(key, path);

      var root = GetPathRoot(path);
      path = path.Replace(root, string.Empty);

      // key always starts with "[" here, because values that don't were returned earlier. Every
      // converted value therefore carries the "[]" marker that IsBlacklistedContain and
      // IsBlacklistedStart look for.
      if (key.StartsWith("["))
      {
        path = "[]" + path;
      }

      return path;
    }

    /// <summary>
    /// Loads a fixed string resource from Shell32.dll into a buffer of at most 255 characters and
    /// falls back to "$Recycle.Bin" when nothing is loaded.
    /// </summary>
    protected virtual string GetRecycleBin()
    {
      var library = LoadLibrary("Shell32.dll");
      var builder = new StringBuilder(255);
      LoadString(library, 8964, builder, 255);
      FreeLibrary(library);

      string result = builder.ToString();
      if (string.IsNullOrEmpty(result))
      {
        result = "$Recycle.Bin";
      }

      return result;
    }

    protected virtual string GetFileExtension(string path)
    {
      return Path.GetExtension(path);
    }

    /// <summary>
    /// Splits on the directory separator and on '?' and drops empty parts, so \\?\ prefixes vanish;
    /// for example, \\?\C:\a gives C: and a.
    /// </summary>
    public static string[] SplitPath(string path)
    {
      return path.Split(new[] { Path.DirectorySeparatorChar, '?' }, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Rebuilds the root from the first parts. C:\a\b gives C:\, \\?\UNC\srv\share\x gives
    /// \\?\UNC\srv\, \\?\Volume{id}\x gives \\?\Volume{id}\, and uuid:d\s\x gives uuid:d\s\. A UNC
    /// or uuid: path with only one part yields an empty string.
    /// </summary>
    public static string GetPathRoot(string path)
    {
      if (string.IsNullOrEmpty(path))
      {
        return string.Empty;
      }

      StringBuilder result = new StringBuilder();
      var split = SplitPath(path);
      if (0 == string.Compare(split[0], "UNC", true))
      {
        if (1 < split.Length)
        {
          result.AppendFormat("{0}{0}?{0}{1}{0}{2}{0}", Path.DirectorySeparatorChar, split[0], split[1]);
        }
      }
      else if (split[0].StartsWith("Volume", StringComparison.OrdinalIgnoreCase))
      {
        result.AppendFormat("{0}{0}?{0}{1}{0}", Path.DirectorySeparatorChar, split[0]);
      }
      else if (split[0].StartsWith("uuid:", StringComparison.OrdinalIgnoreCase))
      {
        if (1 < split.Length)
        {
          result.AppendFormat("{1}{0}{2}{0}", Path.DirectorySeparatorChar, split[0], split[1]);
        }
      }
      else
      {
        result.AppendFormat("{1}{0}", Path.DirectorySeparatorChar, split[0]);
      }

      return result.ToString();
    }

    /// <summary>
    /// Returns the last non-empty segment, so c:\a\b.txt gives b.txt and c:\a\ gives a.
    /// </summary>
    public static string GetName(string path)
    {
      if (string.IsNullOrEmpty(path))
      {
        return string.Empty;
      }

      var split = SplitPath(path);
      return split[split.Length - 1];
    }

    /// <summary>
    /// Matches when every bit of some stored attribute is set in attributes, so a stored Hidden
    /// matches Hidden|System. A null or non-positive value, such as the -1 passed by the
    /// one-argument IsBlacklisted, skips the check.
    /// </summary>
    protected virtual bool IsBlacklistedAttribute(string path, ItemAttributes? attributes)
    {
      if (attributes != null && (int)attributes > 0)
      {
        foreach (string attribute in _attributes)
        {
          var att = (ItemAttributes)Enum.Parse(typeof(ItemAttributes), attribute, true);
          if ((int)att == ((int)attributes & (int)att))
          {
            return true;
          }
        }
      }

      return false;
    }

    protected virtual bool IsBlacklistedExtension(string path)
    {
      // Path.GetExtension returns only the last extension with its dot, so a.tar.gz yields .gz; a
      // path without an extension yields an empty string.
      var ext = GetFileExtension(path.ToLower());
      var index = _extensions.BinarySearch(ext, StringComparer.InvariantCultureIgnoreCase);
      return 0 <= index;
    }

    /// <summary>
    /// A "[]" entry matches when the path, with its root removed, begins with the rest of the
    /// entry; for example, []program files\app matches c:\program files\app\x.dll. Other entries
    /// match anywhere as a substring. An exception on one entry is swallowed and the scan moves on.
    /// </summary>
    protected virtual bool IsBlacklistedContain(string path)
    {
      var result = false;

      path = path.ToLower();
      var root = GetPathRoot(path);
      for (int i = _contains.Count; i-- != 0; )
      {
        try
        {
          var item = _contains[i];
          if (item.StartsWith("[]"))
          {
            var prefix = item.Replace("[]", string.Empty);
            var find = path.Replace(root, string.Empty);
            if (find.StartsWith(prefix))
            {
              result = true;
              break;
            }
          }

          if (path.Contains(item))
          {
            result = true;
            break;
          }
        }
        catch { }
      }

      return result;
    }

    /// <summary>
    /// "[]" entries are tested as in IsBlacklistedContain. Other entries match when any single
    /// segment begins with them; for example, ~$ matches c:\docs\~$report.docx through the segment
    /// ~$report.docx.
    /// </summary>
    protected virtual bool IsBlacklistedStart(string path)
    {
      var result = false;

      path = path.ToLower();
      var root = GetPathRoot(path);
      var split = SplitPath(path);
      for (int i = _starts.Count; i-- != 0; )
      {
        var item = _starts[i];
        if (item.StartsWith("[]"))
        {
          var prefix = item.Replace("[]", string.Empty);
          var find = path.Replace(root, string.Empty);
          if (find.StartsWith(prefix))
          {
            result = true;
            break;
          }
        }

        foreach (var find in split)
        {
          if (find.StartsWith(item))
          {
            result = true;
            break;
          }
        }
      }

      return result;
    }

    /// <summary>
    /// A plain suffix test on the lower-cased path; for example, an entry .part matches
    /// c:\dl\file.zip.part.
    /// </summary>
    protected virtual bool IsBlacklistedEnd(string path)
    {
      var result = false;

      path = path.ToLower();
      for (int i = _ends.Count; i-- != 0; )
      {
        var item = _ends[i];
        if (path.EndsWith(item))
        {
          result = true;
          break;
        }
      }

      return result;
    }

    /// <summary>
    /// Passes -1 as the attributes, so the attribute rules are skipped and only the path rules
    /// apply.
    /// </summary>
    public virtual bool IsBlacklisted(string path)
    {
      return IsBlacklisted(path, (ItemAttributes)(-1));
    }

    /// <summary>
    /// Null or empty paths are never blacklisted. Input accepted as a well-formed URI string is
    /// percent-decoded first, so a%20b.tmp becomes "a b.tmp". The checks then run in order and stop
    /// at the first match.
    /// </summary>
    public virtual bool IsBlacklisted(string path, ItemAttributes? attributes)
    {
      if (string.IsNullOrEmpty(path))
      {
        return false;
      }

      if (Uri.IsWellFormedUriString(path, UriKind.RelativeOrAbsolute))
      {
        path = Uri.UnescapeDataString(path);
      }

      return IsBlacklistedAttribute(path, attributes)
        || IsBlacklistedExtension(path)
        || IsBlacklistedContain(path)
        || IsBlacklistedStart(path)
        || IsBlacklistedEnd(path);
    }
  }
}
