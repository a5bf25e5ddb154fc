using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Xsl;

namespace SMKCOM
{
	/// <summary>
	/// Reads and changes the XML messages. Elements are matched by their local name, at any depth.
	/// </summary>
	public static class XML
	{
		private static XmlDocument load(string xml)
		{
			XmlDocument doc = new XmlDocument ();
			doc.LoadXml (xml);
			return doc;
		}

		/// <summary>
		/// The elements named so, or null when the text is not XML.
		/// </summary>
		private static XmlNodeList findElements(string xml, string name)
		{
			try {
				return load (xml).GetElementsByTagName (name, "*");
			} catch (XmlException) {
				return null;
			}
		}

		/// <summary>
		/// The inner text of the first element named so; "false" when there is none or the text is
		/// not XML.
		/// </summary>
		public static string getElement(string xml, string name)
		{
			return getAllElements (xml, name) [0];
		}

		/// <summary>
		/// The inner texts of all the elements named so, in order; { "false" } when there is none.
		/// </summary>
		public static string[] getAllElements(string xml, string name)
		{
			XmlNodeList nodes = findElements (xml, name);
			if (nodes == null || nodes.Count == 0)
				return new string[]{ "false" };
			string[] texts = new string[nodes.Count];
			for (int i = 0; i < nodes.Count; i++)
				texts [i] = nodes [i].InnerText;
			return texts;
		}

		/// <summary>
		/// The name of the root element, which names the request.
		/// </summary>
		public static string getOperation(string message)
		{
			return load (message).DocumentElement.Name;
		}

		/// <summary>
		/// Sets the text of the first element named so, or appends it under the root.
		/// </summary>
		public static void insertElement(ref string message, string name, string value)
		{
			XmlDocument doc = load (message);
			XmlNodeList nodes = doc.GetElementsByTagName (name, "*");
			XmlNode node = nodes.Count > 0 ? nodes [0] : doc.DocumentElement.AppendChild (doc.CreateElement (name));
			node.InnerText = value;
			message = doc.OuterXml;
		}

		/// <summary>
		/// Transforms xml by the XSLT file and returns the result written in the given encoding.
		/// </summary>
		public static string buildSOAPMessage(string xml, string xsltFile, string encoding)
		{
			XslCompiledTransform xslt = new XslCompiledTransform ();
			using (FileStream xsltStream = new FileStream (xsltFile, FileMode.Open, FileAccess.Read))
				xslt.Load (XmlReader.Create (xsltStream));

			XmlWriterSettings settings = xslt.OutputSettings.Clone ();
			settings.Encoding = Encoding.GetEncoding (encoding);
			MemoryStream output = new MemoryStream ();
			using (XmlReader input = XmlReader.Create (new StringReader (xml)))
			using (XmlWriter writer = XmlWriter.Create (output, settings))
				xslt.Transform (input, writer);

			output.Position = 0;
			using (StreamReader reader = new StreamReader (output, settings.Encoding))
				return reader.ReadToEnd ();
		}

		/// <summary>
		/// The key in the answer of GetKeyWithoutDate.
		/// </summary>
		public static string extractToken(string response)
		{
			return getElement (response, "GetKeyWithoutDateResult");
		}
	}
}
