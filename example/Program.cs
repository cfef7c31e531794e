using System;
using System.IO;
using RalvaVel.CNC;
using XSimGph;

/// <summary>
/// Starts both libraries: the controller for the address on the command line (default: this
/// machine), then the engine, behind its licence check.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        string ip = args.Length > 0 ? args[0] : "127.0.0.1";
        Runtime.CreateNC(ip);
        Console.WriteLine("Controller at {0}: {1}", ip, Runtime.NC.Type);

        using (var engine = new MWEngine(IntPtr.Zero))
        {
            if (!engine.CheckLicense())
            {
                Console.WriteLine("Licence refused. Activation request code: " + engine.ActivationRequestCode());
                return 1;
            }
            Simulate(engine, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
        }
        return 0;
    }

    /// <summary>
    /// Loads the sample machine, hands in a memory image and moves the table (X, word 0, tenths of
    /// a millimetre) and the head (rotary, word 2, tenths of a degree) over a few cycles.
    /// </summary>
    public static void Simulate(MWEngine engine, string data)
    {
        engine.DefineDefaultColours();
        engine.LoadColorsFromCfg(File.ReadAllLines(Path.Combine(data, "colors.cfg")));
        engine.LoadMachineTreeFromCfg(Path.Combine(data, "machine.cfg"));
        foreach (string stl in Directory.GetFiles(data, "*.stl"))
        {
            engine.CreateMachineModel();
            var corners = new double[9];
            int n = 0;
            foreach (string line in File.ReadAllLines(stl))
            {
                string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length != 4 || words[0] != "vertex")
                    continue;
                for (int i = 0; i < 3; i++)
                    corners[n++] = double.Parse(words[i + 1], System.Globalization.CultureInfo.InvariantCulture);
                if (n == 9)
                {
                    engine.AddMachineModelFace(corners);
                    n = 0;
                }
            }
            engine.FinishMachineModel(true, Path.GetFileNameWithoutExtension(stl));
        }
        engine.CheckUnassignedAxes();
        engine.ProcessAfterLoadCommands();
        engine.CreateMachineAxes();
        engine.SetCollisionsData(Path.Combine(Path.GetTempPath(), "collisions"), 0, "", false);

        byte[] memory = new byte[16];
        engine.MemoryManager.ReadMemory = memory;
        short[,] steps = { { 100, 0 }, { 400, 450 }, { 700, 900 } };
        for (int i = 0; i < steps.GetLength(0); i++)
        {
            BitConverter.GetBytes(steps[i, 0]).CopyTo(memory, 0);
            BitConverter.GetBytes(steps[i, 1]).CopyTo(memory, 2);
            engine.DoSimulation();
            Console.WriteLine("Cycle {0}: X at {1} mm, head at {2} degrees, moved: {3}, clashes so far: {4}",
                i + 1, steps[i, 0] / 10.0, steps[i, 1] / 10.0, engine.SimIdle == 0, engine.GetCollisionIndex());
        }
    }
}
