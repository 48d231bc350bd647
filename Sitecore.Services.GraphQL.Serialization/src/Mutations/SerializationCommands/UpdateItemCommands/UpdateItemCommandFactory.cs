/*
 * Chooses the concrete command class for an item update command. A static table maps each
 * ItemUpdateCommands value to a constructor taking the command data and the shared context. Only
 * ChangeTemplate, FieldUpdate, FieldReset and RemoveVersion are mapped, and any other value
 * throws.
 */
using System;
using System.Collections.Generic;
using Sitecore.DevEx.Serialization.Execution;

namespace Sitecore.Services.GraphQL.Serialization.Mutations.SerializationCommands.UpdateItemCommands
{
    internal class UpdateItemCommandFactory
    {
        private static readonly Dictionary<ItemUpdateCommands, Func<UpdateItemCommandData, UpdateItemCommandContext, ISerializationCommand>> CommandMapping = new Dictionary<ItemUpdateCommands, Func<UpdateItemCommandData, UpdateItemCommandContext, ISerializationCommand>>
        {
            [ItemUpdateCommands.ChangeTemplate] = (command, context) => new ChangeTemplateItemCommand(command, context),
            [ItemUpdateCommands.FieldUpdate] = (command, context) => new UpdateFieldItemCommand(command, context),            
            [ItemUpdateCommands.FieldReset] = (command, context) => new ResetFieldItemCommand(command, context),
            [ItemUpdateCommands.RemoveVersion] = (command, context) => new RemoveVersionItemCommand(command, context)
        };        

        public ISerializationCommand CreateCommand(UpdateItemCommandData commandData, UpdateItemCommandContext context)
        {
            if (CommandMapping.TryGetValue(commandData.Command, out var factory))
            {
                return factory(commandData, context);
            }

            // The error lists the mapped keys so a caller can see which commands are accepted.
            throw new InvalidOperationException($"The item command '{commandData.Command}' is invalid. Available item commands are: {string.Join(", ", CommandMapping.Keys)}");
        }
    }
}
