// Stands in for AMP's application-module base (ModuleShared.AppModule), its AMPDependency attribute and the
// optional interfaces AMP checks an application or module for.
namespace ModuleShared
{
    public abstract class AppModule
    {
        public virtual bool HasFrontendContent { get; } = false;
        public virtual IEnumerable<SettingStore> SettingStores => [];

        public abstract Task<(IApplicationWrapper application, WebMethodsBase webMethods)> InitAsync();

        public virtual Task PostInitAsync() => Task.CompletedTask;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AMPDependencyAttribute(params string[] dependencies) : Attribute
    {
        public string[] Dependencies { get; } = dependencies;
    }

    public interface IQuiescable
    {
        bool BackupRequiresServerStop { get; }
    }

    public interface IHasSimpleUserList
    {
        bool HasJoinTracking { get; }
    }

    public interface IUpdateProvider
    {
    }
}
