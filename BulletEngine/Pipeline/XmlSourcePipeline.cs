using System.IO;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Serialization.Compiler;

namespace BulletEngine
{
    /// <summary>
    /// Reads an XML file as it is; XmlSource.ReadXmlContent deserializes it at run time.
    /// </summary>
    [ContentImporter(".xml", DisplayName = "XmlSource Importer", DefaultProcessor = "PassThroughProcessor")]
    public class XmlSourceImporter : ContentImporter<XmlSource>
    {
        public override XmlSource Import(string filename, ContentImporterContext context)
        {
            return new XmlSource(File.ReadAllText(filename));
        }
    }

    /// <summary>
    /// Writes the XML text as one string, which XmlSourceReader reads back.
    /// </summary>
    [ContentTypeWriter]
    public class XmlSourceWriter : ContentTypeWriter<XmlSource>
    {
        protected override void Write(ContentWriter output, XmlSource value)
        {
            output.Write(value.XmlCode);
        }

        public override string GetRuntimeReader(TargetPlatform targetPlatform)
        {
            return "BulletEngine.XmlSourceReader, BulletEngine";
        }

        public override string GetRuntimeType(TargetPlatform targetPlatform)
        {
            return "BulletEngine.XmlSource, BulletEngine";
        }
    }
}
