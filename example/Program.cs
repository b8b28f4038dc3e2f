// The start: does vvvv's part for the node through the host stand-in in stubs/VVVV. Each argument
// is one frame, a comma-separated list of Pin=value (bools as 0 or 1) set before that frame is
// evaluated; an empty argument just evaluates. The logger prints what is logged as it comes.
using System;
using System.Globalization;
using VVVV.Hosting;
using VVVV.Nodes;

CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
var host = new NodeHost<ValueOculusWrapNode>();
for (int frame = 0; frame < args.Length; frame++)
{
    Console.WriteLine($"== frame {frame + 1}: {args[frame]}");
    foreach (string setting in args[frame].Split(',', StringSplitOptions.RemoveEmptyEntries))
    {
        string[] pin = setting.Split('=');
        host.Set(pin[0].Trim(), double.Parse(pin[1]));
    }
    host.Evaluate();
    foreach (var output in host.Outputs)
    {
        Console.WriteLine($"{output.Key}: {output.Value}");
    }
}
