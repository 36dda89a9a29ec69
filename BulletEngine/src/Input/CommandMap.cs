/*
 * Holds callbacks keyed by NameId, each taking a DualGameTime. AddCommand registers one, and
 * ExecuteMappedCommand runs it by name and does nothing for an unknown name.
 */
using System.Collections.Generic;

namespace BulletEngine.Input
{
	public class CommandMap
	{
		public delegate void Command(DualGameTime gameTime);

		private Dictionary<NameId, Command> m_Commands = new Dictionary<NameId, Command>( 1024 );


		public CommandMap() { }

		public void ClearAllCommands()
		{
			m_Commands.Clear();
		}

		public void AddCommand(NameId name, Command command)
		{
			// Dictionary.Add throws on a name that is already registered, so a command must be
			// removed before it is replaced.
			m_Commands.Add( name, command );
		}

		public void RemoveCommand(NameId name)
		{
			if ( m_Commands.ContainsKey( name ) )
				m_Commands.Remove( name );
		}

		/// <summary>
		/// Executes a command by name.
		/// </summary>
		/// <param name="name">Name of the command.</param>
		public void ExecuteMappedCommand(NameId name, DualGameTime gameTime)
		{
			Command c;
			if ( m_Commands.TryGetValue( name, out c ) )
				c.Invoke( gameTime );
		}
	}

}
