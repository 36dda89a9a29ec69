using System;
using Microsoft.Xna.Framework;
using BulletEngine;
#if !NETFX_CORE // No StreamWriter
using System.IO;
using System.Text;
#endif

namespace Bridge
{
#if WINDOWS || XBOX
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main(string[] args)
		{
			if (System.Diagnostics.Debugger.IsAttached)
			{
				using (BridgeGame game = new BridgeGame())
				{
					game.Run();
				}
			}
			else
			{
				try
				{
					using (BridgeGame game = new BridgeGame())
					{
						game.Run();
					}
				}
				catch (Exception e)
				{
					try
					{
						// Crash Log
						string text = e.ToString();
						FileStream fs = new FileStream("crash.log", FileMode.Create, FileAccess.Write);
						StreamWriter sw = new StreamWriter(fs, Encoding.UTF8);
						sw.WriteLine(text);
						sw.Flush();
						sw.Close();
						// Game Log
						BulletEngine.Logger.Instance.WriteLine(BulletEngine.Logger.eLogLevel.fatalerror, text);
					}
					catch { }
					throw;
				}
			}
		}
	}
#endif
}
