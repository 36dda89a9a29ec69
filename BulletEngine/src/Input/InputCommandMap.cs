/*
 * Binds input buttons to named commands through two indexes kept in step: one maps each button to
 * its single command, and the other maps each command to the list of its buttons. Keys, mouse
 * buttons and gamepad buttons are wrapped in InputHandler.GenericButton so that they share one key
 * space. The add and remove methods update both dictionaries, while each lookup queries one side
 * and returns null when nothing is bound.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace BulletEngine.Input
{
	public class InputCommandMap
	{
		private Dictionary<InputHandler.GenericButton, NameId> m_KeyMappings;
		private Dictionary<NameId, PartialArrayList<InputHandler.GenericButton>> m_CommandMappings;
		
		public InputCommandMap()
		{
			m_KeyMappings = new Dictionary<InputHandler.GenericButton,NameId>( 256 );
			m_CommandMappings = new Dictionary<NameId,PartialArrayList<InputHandler.GenericButton>>( 256 );
		}

		public void ClearAllMappings()
		{
			m_KeyMappings.Clear();
			m_CommandMappings.Clear();
		}

		private void AddMapping(NameId commandName, InputHandler.GenericButton inputEvent)
		{
			// Dictionary.Add throws if the button is already bound to any command; because this
			// runs first, a rejected button leaves both indexes unchanged.
			m_KeyMappings.Add( inputEvent, commandName );

			PartialArrayList<InputHandler.GenericButton> keyList;
			if ( !m_CommandMappings.TryGetValue( commandName, out keyList ) )
			{
				keyList = new PartialArrayList<InputHandler.GenericButton>( 4 );
				m_CommandMappings.Add( commandName, keyList );
			}
			keyList.AppendWithResize( inputEvent );
		}

		public void AddMapping(NameId commandName, Keys key)
		{
			AddMapping( commandName, new InputHandler.GenericButton( key ) );
		}

		public void AddMapping(NameId commandName, InputHandler.MouseButton mouseButton)
		{
			AddMapping( commandName, new InputHandler.GenericButton( mouseButton ) );
		}

		public void AddMapping(NameId commandName, InputHandler.eGamepadButtons gamepadButton)
		{
			AddMapping( commandName, new InputHandler.GenericButton( gamepadButton ) );
		}

		public void RemoveCommandMapping(NameId commandName)
		{
			PartialArrayList<InputHandler.GenericButton> keyList;
			if ( m_CommandMappings.TryGetValue( commandName, out keyList ) )
			{
				// Drops the command entry, then removes each of its buttons from the button index,
				// so every binding of the command goes in one call; an unbound name is ignored.
				m_CommandMappings.Remove( commandName );

				foreach (InputHandler.GenericButton key in keyList)
				{
					if ( m_KeyMappings.ContainsKey( key ) )
						m_KeyMappings.Remove( key );
				}
			}
		}

		public void RemoveKeyMapping(InputHandler.GenericButton key)
		{
			NameId commandName;
			PartialArrayList<InputHandler.GenericButton> keyList;
			// The key is removed from both indexes, so it can be bound to any command again.
			if ( m_KeyMappings.TryGetValue( key, out commandName ) && m_CommandMappings.TryGetValue( commandName, out keyList ) )
			{
                for ( int i = 0; i < keyList.Length; i++ )
                {
                 	// Only the first matching entry is removed, which is enough because the button
                 	// index lets a button be bound only once.
                 	if ( key.Equals( keyList[i] ) )
					{
						m_KeyMappings.Remove( key );
						keyList.RemoveAt( i, true );
						return;
					}
                }
			}
		}

		public PartialArrayList<InputHandler.GenericButton> GetMappedCommandKey(NameId commandName)
		{
			PartialArrayList<InputHandler.GenericButton> keyList;
			if ( m_CommandMappings.TryGetValue( commandName, out keyList ) )
			{
				// The stored list itself is returned, not a copy, so it reflects later bindings
				// and removals for this command.
				return keyList;
			}

			return null;
		}

		public NameId? GetMappedKeyCommand(InputHandler.GenericButton key)
		{
			NameId commandName;
			if ( m_KeyMappings.TryGetValue( key, out commandName ) )
			{
				return commandName;
			}

			return null;
		}
	}

}
