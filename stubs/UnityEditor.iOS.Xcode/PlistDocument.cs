// Stand-in for Unity's Xcode plist API (UnityEditor.iOS.Xcode), part of the Unity editor that hosts this code.
// It reads the top-level dict of an XML property list: string values become PlistElementString,
// values of other kinds stay plain PlistElement.
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace UnityEditor.iOS.Xcode
{
    class PlistElement
    {
    }

    class PlistElementString : PlistElement
    {
        public string value;

        public PlistElementString(string v)
        {
            value = v;
        }
    }

    class PlistElementDict : PlistElement
    {
        public readonly Dictionary<string, PlistElement> values = new Dictionary<string, PlistElement>();
    }

    class PlistDocument
    {
        public PlistElementDict root = new PlistElementDict();

        public void ReadFromString(string text)
        {
            // The Apple DOCTYPE names an outside DTD: don't fetch it.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            var document = new XmlDocument();
            using (var reader = XmlReader.Create(new StringReader(text), settings))
                document.Load(reader);

            root = new PlistElementDict();
            string key = null;
            foreach (XmlNode node in document.DocumentElement["dict"].ChildNodes)
            {
                if (!(node is XmlElement element))
                    continue;
                if (element.Name == "key")
                    key = element.InnerText;
                else if (key != null)
                {
                    root.values[key] = element.Name == "string" ? new PlistElementString(element.InnerText) : new PlistElement();
                    key = null;
                }
            }
        }
    }
}
