/*
 * Collects typed characters into a fixed-capacity buffer. HandleChar treats char 8 as backspace
 * and appends any other character only while there is room and every font added with AddFontCheck
 * can draw it. It returns true when the text changed.
 */
using System;
using Microsoft.Xna.Framework.Graphics;

namespace BulletEngine.Input
{
	public class TextEntryBuffer
	{
		private readonly StringBuilderNG m_Buffer;
		private readonly PartialArray<SpriteFont> m_FontTable;
		
		public int Capacity
		{
			get { return m_Buffer.Capacity; }
		}
		
		public int Count
		{
			get { return m_Buffer.Length; }
		}
		
		public StringBuilderNG StringBuilder { get { return m_Buffer; } }
		
		
		public TextEntryBuffer( int capacity )
		{
			m_Buffer = new StringBuilderNG( capacity );
			m_FontTable = new PartialArray<SpriteFont>(8);
		}
		
		public void AddFontCheck( SpriteFont font )
		{
			m_FontTable.AppendWithResize( font );
		}
		
		public bool HandleChar( char c )
		{
			bool bNeedsNotification = false;
			
			if ( c == 8 ) // backspace
			{
				if ( m_Buffer.Length > 0 )
				{
					// Backspace on empty text changes nothing and returns false.
					m_Buffer.Length--;
					bNeedsNotification = true;
				}
			}
			else if ( m_Buffer.Length < m_Buffer.Capacity )
			{
				bool bMatchFound = true;
				
				// With no fonts added, the check passes for every character.
				foreach ( SpriteFont font in m_FontTable )
				{
					if ( !font.Characters.Contains( c ) )
					{
						bMatchFound = false;
					}
				}
				
				if ( bMatchFound )
				{
				    m_Buffer.Append( c );
				    bNeedsNotification = true;
				}
			}
			
			return bNeedsNotification;
		}
		
		public void Clear()
		{
			m_Buffer.Clear();
		}
	}
}
