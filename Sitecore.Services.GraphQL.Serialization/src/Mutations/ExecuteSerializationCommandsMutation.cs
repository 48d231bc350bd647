/*
 * Runs a GraphQL mutation that deserializes items into Sitecore by executing a list of
 * serialization commands. Only administrators may run it. The commands are parsed into command
 * objects and all are validated before any is executed. Each result is then trimmed to the
 * requested log level, and only results with messages or failures are returned. Whatever the
 * outcome after parsing, a background job is queued to refresh the link database and search
 * indexes for every item the request named.
 */
namespace Sitecore.Services.GraphQL.Serialization.Mutations
{
	using System.Collections.Generic;
	using System.Linq;

	using global::GraphQL;
	using global::GraphQL.Types;

	using Microsoft.Extensions.Logging;

	using Newtonsoft.Json;

	using Sitecore.Abstractions;
	using Sitecore.ContentSearch;
	using Sitecore.ContentSearch.Maintenance;
	using Sitecore.Data;
	using Sitecore.Data.Items;
	using Sitecore.Diagnostics;
	using Sitecore.DevEx.Logging;
	using Sitecore.DevEx.Serialization.Logging;
	using Sitecore.Jobs;
	using Sitecore.Services.GraphQL.Schemas;
	using Sitecore.Services.GraphQL.Serialization.GraphTypes;
	using Sitecore.Services.GraphQL.Serialization.Mutations.SerializationCommands;

	using ContentSearchManager = Sitecore.ContentSearch.ContentSearchManager;
	using Factory = Sitecore.Configuration.Factory;

	/// <summary>
	/// Resolves the root mutation field to a list of operation results, one per command that
	/// produced messages or failed.
	/// </summary>
	internal class ExecuteSerializationCommandsMutation : RootFieldType<ListGraphType<OperationResultGraphType>, IEnumerable<OperationResult>>
	{
		/// <summary>
		/// Job manager used to queue the post-deserialization metadata job, so that work runs
		/// outside the request.
		/// </summary>
		private readonly BaseJobManager _jobManager;

		public ExecuteSerializationCommandsMutation(BaseJobManager jobManager) 
			: base("executeSerializationCommands", "Executes a list of serialization commands to complete a deserialization operation.")
		{
			this._jobManager = jobManager;

			// The commands list and its elements are non-null in the schema; when minimumLogLevel
			// is omitted it defaults to Information.
			this.Arguments = new QueryArguments(
				new QueryArgument<NonNullGraphType<ListGraphType<NonNullGraphType<SerializationCommandInputGraphType>>>>
				{ 
					Name = "commands", 
					Description = "The deserialization commands to execute" 
				},
				new QueryArgument<LogLevelGraphType>
				{
					Name = "minimumLogLevel",
					Description = "Minimum log level to return in results",
					DefaultValue = LogLevel.Information
				});
		}

		protected override IEnumerable<OperationResult> Resolve(ResolveFieldContext context)
		{
			// A non-administrator gets an empty result list plus a GraphQL error, and nothing is
			// parsed or run.
			if (!Context.User.IsAdministrator)
			{
				context.Errors.Add(new ExecutionError("Deserialization can only be performed by Sitecore Administrators."));

				return new List<OperationResult>();
			}

			try
			{
				List<SerializationCommandData> commands;
				// Parse failures are wrapped so the general catch below logs them with context,
				// unlike FormatException and JsonReaderException, which are returned without
				// logging.
				try
				{
					commands = context.GetArgument("commands", (List<SerializationCommandData>)null);
				}
				catch (System.Exception ex)
				{
					throw new System.InvalidOperationException("Error parsing GraphQL 'commands' argument", ex);
				}

				var commandsLogLevel = context.GetArgument(
					"minimumLogLevel",
					LogLevel.Information);

				using (new SerializationResolverContext())
				{
					try
					{
						var commandFactory = new SerializationCommandFactory();
						// ToArray builds every command object up front, so a bad command type
						// fails here before any validation or execution.
						var parsedCommands = commands.Select(commandFactory.CreateCommand).ToArray();

						// Validation stops at the first failure; with three commands and the
						// second invalid, two results come back and none is executed. These are
						// returned before log-level filtering, so all their messages are kept.
						if (!parsedCommands.TryValidate(out var validationResults))
						{
							context.Errors.AddRange(ExtractErrors(validationResults));
							return validationResults;
						}

						// Execution also stops at the first failed command, but the results
						// gathered so far are still filtered and returned.
						if (!parsedCommands.TryExecute(out var executionResults))
						{
							context.Errors.AddRange(ExtractErrors(executionResults));
						}

						var results = validationResults.Concat(executionResults).ToList();

						// This must run before the Where below, because removing low-level
						// messages can leave a successful result empty, which then drops it.
						FilterLogLevel(results, commandsLogLevel);

						return results.Where(result => result.Messages.Count > 0 || !result.Success);
					}
					finally
					{
						// Runs in finally, so the index and link update job is queued for all
						// commands even when validation or execution failed.
						this.StartIndexAndLinkDbJob(commands);
					}
				}
			}
			catch (System.FormatException e)
			{
				return this.CreateResultFromException(e, context);
			}
			catch (JsonReaderException e)
			{
				return this.CreateResultFromException(e, context);
			}
			catch (System.Exception e)
			{
				Log.Error("Error resolving serialization mutation", e, this);

				return this.CreateResultFromException(e, context);
			}
		}

		/// <summary>
		/// Turns each command's item ID and database name into an ItemUri and queues
		/// UpdateMetadataJob with them; the job name includes the command count.
		/// </summary>
		private void StartIndexAndLinkDbJob(List<SerializationCommandData> commands)
		{
			var items = commands.Select(
				c => new ItemUri(new ID(c.ItemId), Factory.GetDatabase(c.Database))).ToArray();

			// The job calls UpdateMetadataJob by method name on this instance, passing the ItemUri
			// array as its single argument.
			this._jobManager.Start(
				new DefaultJobOptions(
					string.Format("Post-deserialize index/LDB updating ({0} items)", commands.Count),
					"serialization",
					"shell",
					this,
					nameof(this.UpdateMetadataJob),
					new object[] { items }));
		}

		/// <summary>
		/// Runs inside the job, so errors are logged and swallowed instead of reaching the request.
		/// </summary>
		private void UpdateMetadataJob(IReadOnlyList<ItemUri> items)
		{
			try
			{
				// URIs that no longer resolve to an item are skipped for the link database, but
				// all URIs still go to the indexes.
				var affectedItems = items.Select(Database.GetItem).Where(i => i != null).ToList();

				this.UpdateLinkDatabase(affectedItems);
				this.UpdateSearchIndexes(items);
			}
			catch (System.Exception e)
			{
				Log.Error("Error occurred while updating indexes and link database after deserializing items", e, this);
			}
		}

		private void UpdateLinkDatabase(IEnumerable<Item> items)
		{
			foreach (var item in items)
			{
				Globals.LinkDatabase.UpdateReferences(item);
			}
		}

		private void UpdateSearchIndexes(IReadOnlyList<ItemUri> items)
		{
			foreach (var index in ContentSearchManager.Indexes)
			{
				// The ID sequence is lazy, so it is rebuilt for each index that is updated.
				var ids = items.Select(change => new SitecoreItemUniqueId(change));
				IndexCustodian.IncrementalUpdate(index, ids);
			}
		}

		/// <summary>
		/// Removes messages below minimumLevel from each result in place. For example, with Debug,
		/// Information and Warning messages and a minimum of Information, only the Debug message is
		/// removed.
		/// </summary>
		private void FilterLogLevel(IEnumerable<OperationResult> results, LogLevel minimumLevel)
		{
			foreach (var result in results)
			{
				// Walks backward so RemoveAt does not shift messages that have not been checked
				// yet.
				for (var i = result.Messages.Count - 1; i >= 0; i--)
				{
					if (result.Messages[i].LogLevel >= minimumLevel) continue;

					result.Messages.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Turns each Error or Critical message into a GraphQL error formatted as "result name:
		/// message".
		/// </summary>
		private IEnumerable<ExecutionError> ExtractErrors(IEnumerable<OperationResult> results)
		{
			foreach (var result in results)
			{
				foreach (var message in result.Messages)
				{
					if (message.LogLevel != LogLevel.Error && message.LogLevel != LogLevel.Critical) continue;

					yield return new ExecutionError($"{result.Name}: {message.Message}");
				}
			}
		}

		/// <summary>
		/// As an iterator, this adds the GraphQL error to context only when the returned sequence
		/// is enumerated.
		/// </summary>
		private IEnumerable<OperationResult> CreateResultFromException(System.Exception exception, ResolveFieldContext context)
		{
			context.Errors.Add(new ExecutionError("An exception occurred while processing the request.", exception));

			yield return OperationResult.FromException(exception);
		}
	}
}
