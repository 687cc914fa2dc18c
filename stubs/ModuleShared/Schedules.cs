// Stands in for AMP's scheduler DTOs: the IDefaultScheduleProvider interface and the default schedule specs.
namespace ModuleShared
{
    public interface IDefaultScheduleProvider
    {
        IEnumerable<DefaultScheduleSpec> GetDefaultSchedules();
    }

    public class DefaultScheduleSpec
    {
        public string? Name { get; set; }
        public string? Description { get; set; }
        public bool IsEventTrigger { get; set; }
        public List<int> MatchMinutes { get; set; } = [];
        public List<int> MatchHours { get; set; } = [];
        public List<int> MatchDays { get; set; } = [];
        public List<int> MatchMonths { get; set; } = [];
        public ScheduleEntryDefinition[] Tasks { get; set; } = [];
    }

    public class ScheduleEntryDefinition
    {
        public Guid Id { get; set; }
        public string? TaskMethodName { get; set; }
        public Dictionary<string, string> ParameterMapping { get; set; } = [];
        public ScheduleEnabledState EnabledState { get; set; }
    }

    public enum ScheduleEnabledState
    {
        Disabled,
        Enabled
    }
}
