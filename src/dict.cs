/*
 * Keeps one shared translation table loaded from an XML document, where each wam/dict element
 * carries id and name attributes and holds entry elements keyed by their own id. Load parses the
 * XML and fills the table from the requested language's entries, falling back to en-US when that
 * language has none. The Language setter rebuilds the table from the already loaded document, and
 * the indexer reads from it, returning the key itself when no translation exists.
 */
using System.Xml;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;

namespace Valrania.Wamon {
  internal class Dict {
    static Dict singleton;
    internal static Dict Singleton {
      get {
        if (singleton == null) {
          singleton = new Dict();
        }

        return singleton;
      }
    }

    string language = "en-US";
    XmlDocument xmlDoc;
    Dictionary<string, string> dict = new Dictionary<string, string>();

    private Dict() {
    }

    /// <summary>
    /// Maps each dict element's id to its display name, skipping elements that lack either
    /// attribute; empty until Load has run.
    /// </summary>
    internal Dictionary<string, string> SupportedLanguages {
      get {
        var languages = new Dictionary<string, string>();

        if (xmlDoc != null) {
          XmlNodeList xmlNodeList = xmlDoc.SelectNodes("wam/dict");
          foreach (XmlNode xmlNode in xmlNodeList) {
            if (xmlNode.Attributes["id"] != null && xmlNode.Attributes["name"] != null) {
              languages[xmlNode.Attributes["id"].Value] = xmlNode.Attributes["name"].Value;
            }
          }
        }

        return languages;
      }
    }

    internal CultureInfo CultureInfo {
      get {
        return new CultureInfo(language);
      }
    }

    /// <summary>
    /// Gathers entries from every dict element whose id matches, so two dict elements with id
    /// "fr-FR" merge into one list; a null id only matches an element whose id is empty.
    /// </summary>
    List<XmlNode> SelectEntries(string id) {
      var entries = new List<XmlNode>();
      foreach (XmlNode dictNode in xmlDoc.SelectNodes("wam/dict")) {
        if (dictNode.Attributes["id"] != null && dictNode.Attributes["id"].Value == (id ?? "")) {
          entries.AddRange(dictNode.SelectNodes("entry").Cast<XmlNode>());
        }
      }
      return entries;
    }

    internal void Load(string xml, string language) {
      this.language = language;

      xmlDoc = new XmlDocument();
      xmlDoc.LoadXml(xml);

      var nodes = SelectEntries(language);
      // The recursion stops after one step because en-US is never retried; if en-US also has no
      // entries, the table is left unchanged and the language becomes en-US.
      if (nodes.Count == 0 && language != "en-US") {
        Load(xml, "en-US");
        return;
      }

      foreach (XmlNode node in nodes) {
        if (node.Attributes["id"] != null) {
          // A later entry with the same id overwrites an earlier one.
          dict[node.Attributes["id"].Value] = node.InnerText;
        }
      }
    }

    internal string Language {
      get {
        return language;
      }
      set {
        var nodes = SelectEntries(value);
        // An unknown language leaves both the table and the current language untouched.
        if (nodes.Count == 0) {
          return;
        }

        dict.Clear();
        foreach (XmlNode node in nodes) {
          if (node.Attributes["id"] != null) {
            dict[node.Attributes["id"].Value] = node.InnerText;
          }
        }

        language = value;
      }
    }

    internal string this[string id] {
      get {
        if (!dict.ContainsKey(id)) {
          // A missing key is shown as-is, so ["Foo"] with no entry yields "Foo".
          return id;
        }
        return dict[id];
      }
    }
  }
}
