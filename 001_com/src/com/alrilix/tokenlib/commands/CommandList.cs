using System;
using System.Collections.Generic;
using com.alrilix.tokenlib.commands.json;
using com.alrilix.tokenlib.storage;
using com.alrilix.tokenlib.utils;

namespace com.alrilix.tokenlib.commands
{
	/// <summary>
	/// The token commands of one configuration, front first. A configuration is one JSON object
	/// or an array of them, as ThirdPartyCommands writes.
	/// </summary>
	public class CommandList
	{
		private readonly List<TokenCommand> commands = new List<TokenCommand>();

		public virtual int size()
		{
			return commands.Count;
		}

		public virtual TokenCommand get(int index)
		{
			return commands[index];
		}

		public virtual void popFront()
		{
			commands.RemoveAt(0);
		}

		public static CommandList parseCommands(byte[] commands, string configUrl)
		{
			object root;
			try
			{
				root = new JSONParser().parse(Util.bytesToString(commands))[0];
			}
			catch (JSONParseException e)
			{
				throw new InvalidCommandException("Invalid command JSON", e);
			}

			List<object> items = root as List<object>;
			if (items == null)
			{
				items = new List<object> { root };
			}

			CommandList result = new CommandList();
			foreach (object item in items)
			{
				Dictionary<object, object> command = item as Dictionary<object, object>;
				if (command == null)
				{
					throw new InvalidCommandException("A command must be a JSON object");
				}
				result.commands.Add(TokenCommand.parse(command, configUrl));
			}
			return result;
		}

		/// <summary>
		/// Rebuilds the command of a postponed token from what saveInitialTokenConfig stored.
		/// </summary>
		public static CommandList loadCommand(string tokenId)
		{
			CommandList result = new CommandList();
			result.commands.Add(TokenCommand.load(tokenId));
			return result;
		}
	}
}
