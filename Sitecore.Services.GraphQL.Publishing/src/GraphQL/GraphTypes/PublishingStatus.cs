/*
 * Models the state of a publishing job and exposes it to GraphQL. PublishingStatus carries the job
 * ID, a published-item count and a state code, and is built mostly through its static factories.
 * PublishingStateGraphType turns the state enum into a GraphQL enumeration, and
 * PublishingStatusGraphType maps the status properties onto four GraphQL fields.
 */
using GraphQL.Types;
using System;

namespace Sitecore.Services.GraphQL.Publishing.GraphQL.GraphTypes
{
    /// <summary>
    /// The numeric values are exposed as the stateCode field and in each enumeration value's
    /// description, so renumbering changes the API output.
    /// </summary>
    internal enum PublishingState
    {
        NotFound = 0,
        Failed = 10,
        Running = 20,
        Completed = 30
    }

    internal class PublishingStatus
    {
        public PublishingStatus()
        {
            StateCode = PublishingState.NotFound;
            ID = string.Empty;
        }

        /// <summary>
        /// StateCode is left at its default, which is NotFound because that member is zero.
        /// </summary>
        public PublishingStatus(string id)
        {
            ID = id;
        }

        public string ID { get; set; }

        public long PublishedCount { get; set; }

        public PublishingState StateCode { get; set; }


        /// <summary>
        /// Example: a StateCode of Completed yields "Completed"; a code that matches no member
        /// yields null.
        /// </summary>
        public string StateName => Enum.GetName(typeof(PublishingState), StateCode);

        /// <summary>
        /// The defaults give an empty ID and a zero count, which is what PublishMutation returns
        /// when validation fails before any job starts.
        /// </summary>
        public static PublishingStatus Failed(string id = "", long processed = 0) => new PublishingStatus() { StateCode = PublishingState.Failed, ID = id, PublishedCount = processed };

        public static PublishingStatus NotFound(string id) => new PublishingStatus(id) { StateCode = PublishingState.NotFound };

        public static PublishingStatus Running(string id, long processed) => new PublishingStatus(id) { PublishedCount = processed, StateCode = PublishingState.Running };

        public static PublishingStatus Completed(string id, long processed) => new PublishingStatus(id) { StateCode = PublishingState.Completed, PublishedCount = processed };
    }

    internal class PublishingStateGraphType : EnumerationGraphType
    {
        public PublishingStateGraphType()
        {
            var enumType = typeof(PublishingState);
            Name = enumType.Name;
            foreach (var value in Enum.GetValues(enumType))
            {
                // Example: Running becomes the value name Running with the description Code: 20
                // and the value 20.
                AddValue(value.ToString(), $"Code: {(int)value}", (int)value);
            }
        }
    }

    internal class PublishingStatusGraphType : ObjectGraphType<PublishingStatus>
    {
        public PublishingStatusGraphType()
        {
            Name = "PublishingStatus";
            Field<StringGraphType>("id", "Publishing job ID.", resolve: ResolveId);
            Field<IntGraphType>("publishedCount", "Number of published items.", resolve: ResolvePublishingCount);
            Field<IntGraphType>("stateCode", "Publishing state code.", resolve: ResolvePublishingStateCode);
            Field<PublishingStateGraphType>("stateName", "Publishing state name.", resolve: ResolveStateName);
        }

        private static object ResolveStateName(ResolveFieldContext<PublishingStatus> context) => context.Source.StateCode;
        private static object ResolvePublishingStateCode(ResolveFieldContext<PublishingStatus> context) => (int)context.Source.StateCode;
        private static object ResolvePublishingCount(ResolveFieldContext<PublishingStatus> context) => context.Source.PublishedCount;
        private static object ResolveId(ResolveFieldContext<PublishingStatus> context) => context.Source.ID;
    }
}
