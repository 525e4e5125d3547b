/*
 * Defines two Rhino commands, WallAndSlab and Terrain. Each one opens a WPF window owned by the
 * Rhino main window and returns straight away.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Windows.Interop;
using System.Windows;
using Newtonsoft.Json.Linq;

namespace melmevan
{
    public class GarveVanCommand : Command
    {
        public GarveVanCommand() { Instance = this; }
        public static GarveVanCommand Instance { get; private set; }

        public override string EnglishName => "WallAndSlab";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var form = new WallAndSlabWindow();
            // Setting the interop owner to Rhino's main window handle keeps the WPF window above
            // Rhino and minimizes it along with Rhino.
            new WindowInteropHelper(form) { Owner = Rhino.RhinoApp.MainWindowHandle() };
            // Show is modeless, so Success is returned while the window is still open, and nothing
            // waits for its outcome.
            form.Show();
            return Result.Success;
        }
    }

    public class TerrainCommand : Command
    {
        public TerrainCommand() { Instance = this; }
        public static TerrainCommand Instance { get; private set; }

        public override string EnglishName => "Terrain";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var form = new TerrainWindow();
            new WindowInteropHelper(form) { Owner = Rhino.RhinoApp.MainWindowHandle() };
            form.Show();
            return Result.Success;
        }
    }
}
