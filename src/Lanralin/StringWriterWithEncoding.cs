/*
 * Lets a StringWriter report an Encoding chosen by the caller. The text itself is still held in
 * memory as a string, so only readers of the Encoding property see the choice.
 */
using System.IO;
using System.Text;

namespace Lanralin
{
    public sealed class StringWriterWithEncoding : StringWriter
    {
        private readonly Encoding encoding;

        public StringWriterWithEncoding(Encoding encoding)
        {
            this.encoding = encoding;
        }

        public StringWriterWithEncoding(StringBuilder sb, Encoding encoding) : base(sb)
        {
            this.encoding = encoding;
        }

        public override Encoding Encoding
        {
            get { return encoding; }
        }
    }
}
