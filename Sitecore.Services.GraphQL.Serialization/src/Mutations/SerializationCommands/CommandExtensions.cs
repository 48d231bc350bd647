/*
 * Adds validation and execution helpers for a sequence of serialization commands. Each helper runs
 * the commands in order, collects one result per command it ran, and stops at the first failure.
 */
namespace Sitecore.Services.GraphQL.Serialization.Mutations.SerializationCommands
{
	using System.Collections.Generic;

	using Sitecore.DevEx.Logging;

	internal static class CommandExtensions
	{
		internal static bool TryValidate(
			this IEnumerable<ISerializationCommand> commands,
			out IList<OperationResult> results)
		{
			// The list is created before the loop, so an empty sequence yields true with no
			// results.
			results = new List<OperationResult>();

			foreach (var command in commands)
			{
				var result = command.Validate();

				results.Add(result);

				// Results up to and including the failing command are kept, so the caller can
				// report it.
				if (!result.Success)
				{
					return false;
				}
			}

			return true;
		}

		internal static bool TryExecute(
			this IEnumerable<ISerializationCommand> commands,
			out IList<OperationResult> results)
		{
			results = new List<OperationResult>();

			foreach (var command in commands)
			{
				var result = command.Execute();
				results.Add(result);

				// Commands after a failure are not executed.
				if (!result.Success) return false;
			}

			return true;
		}
	}
}
