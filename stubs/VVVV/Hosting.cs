// Stand-in for vvvv: the host's part, shared by the example and the tests. It creates a node, gives
// each of its pins a spread and its [Import] field a logger, sets inputs by pin name and evaluates
// frames.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using VVVV.Core.Logging;
using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;

namespace VVVV.Hosting
{
    interface IInputPin
    {
        void Set(double value);
        void ClearChanged();
    }

    public class Spread<T> : IDiffSpread<T>, IInputPin
    {
        readonly List<T> slices = new List<T>();

        public bool IsChanged { get; private set; }

        public int SliceCount
        {
            get { return slices.Count; }
            set
            {
                slices.RemoveRange(Math.Min(value, slices.Count), Math.Max(0, slices.Count - value));
                slices.AddRange(new T[Math.Max(0, value - slices.Count)]);
            }
        }

        public T this[int index]
        {
            get { return slices[Wrap(index)]; }
            set { slices[Wrap(index)] = value; }
        }

        int Wrap(int index)
        {
            return (index % slices.Count + slices.Count) % slices.Count;
        }

        // An input holds one slice; bools are set as 0 or 1. A value that differs from the last
        // marks the pin changed.
        public void Set(double value)
        {
            T slice = (T)Convert.ChangeType(value, typeof(T));
            IsChanged |= SliceCount != 1 || !Equals(this[0], slice);
            SliceCount = 1;
            this[0] = slice;
        }

        public void ClearChanged()
        {
            IsChanged = false;
        }

        // The slice count, then the first few slices.
        public override string ToString()
        {
            return $"[{SliceCount}] " + string.Join(", ", slices.Take(6)) + (SliceCount > 6 ? ", ..." : "");
        }
    }

    // Writes each line to the console and keeps it for the caller to read.
    public class Logger : ILogger
    {
        public readonly List<string> Lines = new List<string>();

        public void Log(LogType logType, string message)
        {
            string line = logType + ": " + message;
            Console.WriteLine(line);
            Lines.Add(line);
        }

        public void Log(LogType logType, string message, string caption)
        {
            Log(logType, caption + ": " + message);
        }
    }

    public class NodeHost<TNode> where TNode : IPluginEvaluate, new()
    {
        public readonly TNode Node = new TNode();
        public readonly Logger Logger = new Logger();
        // The output pins by name, in the order the node declares them.
        public readonly List<KeyValuePair<string, object>> Outputs = new List<KeyValuePair<string, object>>();
        readonly Dictionary<string, IInputPin> inputs = new Dictionary<string, IInputPin>();

        public NodeHost()
        {
            foreach (FieldInfo field in typeof(TNode).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var input = field.GetCustomAttribute<InputAttribute>();
                var output = field.GetCustomAttribute<OutputAttribute>();
                if (field.GetCustomAttribute<ImportAttribute>() != null)
                {
                    field.SetValue(Node, Logger);
                }
                if (input == null && output == null)
                {
                    continue;
                }
                object spread = Activator.CreateInstance(typeof(Spread<>).MakeGenericType(field.FieldType.GetGenericArguments()));
                field.SetValue(Node, spread);
                if (input != null)
                {
                    inputs[input.Name] = (IInputPin)spread;
                    ((IInputPin)spread).Set(input.DefaultValue);
                }
                else
                {
                    Outputs.Add(new KeyValuePair<string, object>(output.Name, spread));
                }
            }
        }

        public void Set(string pin, double value)
        {
            inputs[pin].Set(value);
        }

        // Every input holds one slice, so SpreadMax is 1.
        public void Evaluate()
        {
            Node.Evaluate(1);
            foreach (IInputPin input in inputs.Values)
            {
                input.ClearChanged();
            }
        }
    }
}
