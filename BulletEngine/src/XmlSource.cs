/*
 * Reads an XmlSource asset through ContentManager, whose XmlSourceReader takes one string from the
 * content stream, then deserializes that text into T with XmlSerializer; errors come back as false
 * plus the exception instead of being thrown.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.Xml;
using Microsoft.Xna.Framework.Content;

namespace BulletEngine
{
	/// <summary>
	/// Holds raw XML text loaded from game content.
	/// </summary>
	public struct XmlSource
	{
		public string XmlCode;

		public XmlSource(string xmlCode)
		{
			XmlCode = xmlCode;
		}

		public static bool ReadXmlContent<T>(string assetName, ContentManager contentMgr, out T resultVal, out Exception exception)
		{
			try
			{
				exception = null;

				XmlSource xmlSrc = contentMgr.Load<XmlSource>(assetName);

				StringReader reader = new StringReader(xmlSrc.XmlCode);
				
				var xs = new XmlSerializer(typeof(T));

				var settings = new XmlReaderSettings();
				// A DTD in the text causes an exception, and no resolver fetches external
				// resources.
				settings.DtdProcessing = DtdProcessing.Prohibit;
				settings.XmlResolver = null;

				using (XmlReader xmlReader = XmlReader.Create(reader, settings))
				{
					resultVal = (T)xs.Deserialize(xmlReader);
				}

				return true;
			}
			catch(Exception e)
			{
				exception = e;

				// Out parameters must be assigned on every path, so the result falls back to T's
				// default.
				resultVal = default(T);

				return false;
			}
		}
	}

	public class XmlSourceReader : ContentTypeReader<XmlSource>
	{
		protected override XmlSource Read(ContentReader input, XmlSource existingInstance)
		{
			string code = input.ReadString();

			return new XmlSource(code);
		}
	}
}
