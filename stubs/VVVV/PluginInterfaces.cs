// Stand-in for vvvv: the plugin interfaces and the logging that the node uses.
using System;

namespace VVVV.PluginInterfaces.V1
{
    public interface IPluginEvaluate
    {
        void Evaluate(int SpreadMax);
    }
}

namespace VVVV.PluginInterfaces.V2
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginInfoAttribute : Attribute
    {
        public string Name { get; set; }
        public string Category { get; set; }
        public string Help { get; set; }
        public string Tags { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class InputAttribute : Attribute
    {
        public InputAttribute(string name) { Name = name; }
        public string Name { get; }
        public double DefaultValue { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class OutputAttribute : Attribute
    {
        public OutputAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    public interface ISpread<T>
    {
        int SliceCount { get; set; }
        // Any index wraps around the slice count.
        T this[int index] { get; set; }
    }

    public interface IDiffSpread<T> : ISpread<T>
    {
        bool IsChanged { get; }
    }
}

namespace VVVV.Core.Logging
{
    /// <summary>
    /// Only Debug is defined in this stub, while vvvv's LogType also has Message, Warning and
    /// Error.
    /// </summary>
    public enum LogType { Debug }

    public interface ILogger
    {
        void Log(LogType logType, string message);
        void Log(LogType logType, string message, string caption);
    }
}
