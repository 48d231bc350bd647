/*
 * Turns each incoming serialization command into the concrete command object that carries it out,
 * choosing by the command kind through a fixed lookup table. Remove is handled by the recycle
 * command, so removed items go to the recycle bin. Every update command built here receives the
 * same shared sub-command factory. Kinds with no entry in the table make CreateCommand throw.
 */
using Sitecore.DevEx.Serialization.Execution;
using Sitecore.Services.GraphQL.Serialization.GraphTypes;
using Sitecore.Services.GraphQL.Serialization.Mutations.SerializationCommands.UpdateItemCommands;
using System;
using System.Collections.Generic;

namespace Sitecore.Services.GraphQL.Serialization.Mutations.SerializationCommands
{
    /// <summary>
    /// Creates serialization commands.
    /// </summary>
    internal class SerializationCommandFactory
    {
        /// <summary>
        /// Static, so one instance is shared by every UpdateItemCommand the mapping builds, across
        /// all factory instances.
        /// </summary>
        private static readonly UpdateItemCommandFactory UpdateCommandFactory = new UpdateItemCommandFactory();

        /// <summary>
        /// Handles the correct serialization commands mapping.
        /// </summary>
        private static readonly Dictionary<ItemCommands, Func<SerializationCommandData, ISerializationCommand>> CommandMapping =
            new Dictionary<ItemCommands, Func<SerializationCommandData, ISerializationCommand>>
            {
                { ItemCommands.Update, model => new UpdateItemCommand(model, UpdateCommandFactory) },
                { ItemCommands.Create, model => new CreateItemCommand(model) },
                { ItemCommands.Remove, model => new RecycleItemCommand(model) },
                { ItemCommands.Rename, model => new RenameItemCommand(model) },
                { ItemCommands.Move, model => new MoveItemCommand(model) }
            };

        /// <summary>
        /// Creates a concrete command.
        /// </summary>
        /// <param name="commandInputType">Type of the command input.</param>
        /// <returns>
        /// A new command.
        /// </returns>
        /// <exception cref="System.InvalidOperationException">The serialization command '{commandInputType.Command}' is invalid.</exception>
        public ISerializationCommand CreateCommand(SerializationCommandData commandInputType)
        {
            if (CommandMapping.TryGetValue(commandInputType.Command, out var commandBuilder))
            {
                // Building a command runs the base constructor, which converts the JSON data at
                // once, so malformed data throws here rather than during validation.
                return commandBuilder(commandInputType);
            }

            // An unmapped kind throws instead of returning null, so callers never receive a null
            // command.
            throw new InvalidOperationException($"The serialization command '{commandInputType.Command}' is invalid.");
        }
    }
}
