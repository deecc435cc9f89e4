// Stand-in for AutoCAD's Autodesk.AutoCAD.EditorInput: the command line's messages and point
// prompts. Only what the RalvaNo plug-in calls, plus the constructor the document uses.
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        Cancel,
        OK,
    }

    public sealed class PromptPointOptions
    {
        public PromptPointOptions(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public sealed class PromptPointResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value)
        {
            Status = status;
            Value = value;
        }

        public PromptStatus Status { get; }
        public Point3d Value { get; }
    }

    public sealed class Editor
    {
        private readonly TextReader _input;
        private readonly TextWriter _output;

        internal Editor(TextReader input, TextWriter output)
        {
            _input = input;
            _output = output;
        }

        public void WriteMessage(string message) => _output.Write(message);

        /// <summary>
        /// Answers from the next input line, "x,y" or "x,y,z"; an empty line or the end of input
        /// cancels, and anything else asks again.
        /// </summary>
        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                WriteMessage(options.Message);
                string? line = _input.ReadLine();
                if (string.IsNullOrWhiteSpace(line))
                {
                    WriteMessage("*Cancel*");
                    return new PromptPointResult(PromptStatus.Cancel, default);
                }

                WriteMessage(line!);
                string[] parts = line!.Split(',');
                double[] xyz = new double[3];
                bool valid = parts.Length == 2 || parts.Length == 3;
                for (int i = 0; valid && i < parts.Length; i++)
                    valid = double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out xyz[i]);
                if (valid) return new PromptPointResult(PromptStatus.OK, new Point3d(xyz[0], xyz[1], xyz[2]));
                WriteMessage("\nPoint or option keyword required.");
            }
        }
    }
}
