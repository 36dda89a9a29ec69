using System;
using System.IO;
using System.Text;

namespace BulletEngine
{
    /// <summary>
    /// The game log: each line is written, with its level, to the console's error stream and to
    /// game.log in the working folder.
    /// </summary>
    public class Logger
    {
        public enum eLogLevel
        {
            Verbose,
            Info,
            Warning,
            Error,
            fatalerror,
        }

        public static readonly Logger Instance = new Logger();

        private readonly StringBuilder m_Line = new StringBuilder(256);
        private TextWriter m_File;

        public void WriteLine(eLogLevel level, string text)
        {
            lock (this)
            {
                BeginWrite(level);
                Write(text);
                EndWriteLine();
            }
        }

        /// <summary>
        /// Starts a line that Write adds to and EndWriteLine finishes.
        /// </summary>
        public void BeginWrite(eLogLevel level)
        {
            m_Line.Clear();
            m_Line.Append('[').Append(EngineStrings.GetLocalString(level)).Append("] ");
        }

        public void Write(string text)
        {
            m_Line.Append(text);
        }

        public void EndWriteLine()
        {
            string line = m_Line.ToString();
            m_Line.Clear();
            Console.Error.WriteLine(line);
            try
            {
                if (m_File == null)
                    m_File = new StreamWriter(new FileStream("game.log", FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                m_File.WriteLine(line);
            }
            catch (IOException)
            {
            }
        }
    }
}
