/*
 * Runs the exporter's commands through m_host and checks the text scenes they write, matching the
 * indented Layer, Group, Attribute and property lines of the writer listing. Batch calls the
 * command type's static BatchExecute by reflection, and Service goes through Document.Export with
 * NavisworksExportOptions. The dialog tests start a background thread that answers a Save As
 * window while the command holds the test thread. xUnit builds a new instance for each test, so
 * each test gets its own host and a fresh folder named by a GUID, and the empty-folder and
 * missing-file checks see only that test's output. The switch-back test instead uses one fixed
 * request file in the temporary directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Example;
using Xunit;

// The jobs share the host stand-in's static registry and the request file, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
    private readonly Host m_host = Host.Start();
    private readonly string m_folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

    /// <summary>
    /// Invokes BatchExecute with a null target, since it is static, passing the command data, a
    /// null second argument, an empty element set and the output path without extension. The call
    /// must return Succeeded before the scene is read back from that path with .nwc appended.
    /// </summary>
    private string Batch(string name)
    {
        var arguments = new object[] { m_host.CommandData, null, new ElementSet(), Path.Combine(m_folder, name) };
        Assert.Equal(Result.Succeeded, m_host.Commands["LcRevitExportCommand"].GetMethod("BatchExecute").Invoke(null, arguments));
        return File.ReadAllText(Path.Combine(m_folder, name + ".nwc"));
    }

    /// <summary>
    /// The scene is read back from the export folder under the given name with .nwc appended.
    /// </summary>
    private string Service(string name, NavisworksExportOptions options)
    {
        m_host.Document.Export(m_folder, name, options);
        return File.ReadAllText(Path.Combine(m_folder, name + ".nwc"));
    }

    [Fact]
    public void BatchWritesLevelsInElevationOrderWithGroupsAndProperties()
    {
        string scene = Batch("batch");
        // Each element sits four levels deep: the level's layer, then category, family, type and
        // element. For example, Wall A is indented by 8 spaces under Level 1, Walls, Basic Wall
        // and Generic - 200mm.
        Assert.StartsWith("Layer: Level 1\n  Group: Walls\n    Group: Basic Wall\n      Group: Generic - 200mm\n        Group: Wall A\n", scene);
        // Levels must come out in elevation order, so Level 1's layer has to appear before Level
        // 2's.
        Assert.True(scene.IndexOf("Layer: Level 1") < scene.IndexOf("Layer: Level 2"));
        // The stair sits at depth two, and its run, landing and stringer are nested one level
        // below it.
        Assert.Contains("    Group: Stair S1\n", scene);
        foreach (string part in new[] { "Run 1", "Landing 1", "Stringer 1" })
            Assert.Contains("      Group: " + part + "\n", scene);
        Assert.Contains("  Group: StairsRailing\n    Group: Railing 1\n", scene);
        // The property's 12 spaces put it under an element at depth four: the element is at 8
        // spaces and its attribute line at 10.
        Assert.Contains("Attribute: Project Parameters (LcRevitData_Custom)\n            Fire Rating (lcldrevit_parameter_Fire Rating) = 1 hr\n", scene);
        Assert.Contains("Mark (lcldrevit_parameter_Mark_PG_IDENTITYDATA) = W1", scene);
        Assert.Contains("Product Page (LcRevitData_URL) = https://example.com/walls/generic", scene);
        Assert.Contains("Host (lcldrevit_host) = Wall A", scene);
        Assert.Contains("Length (lcldrevit_column_length) = 11", scene);
        Assert.Contains("Workset (lcldrevit_workset) = Architecture", scene);
        Assert.Contains("Area (lcldrevit_parameter_-1012805) = 180", scene);
        Assert.Contains("Id (LcRevitData_ElementId) = " + m_host.Find("Door D1").Id, scene);
        Assert.Contains("Concrete Compression (lcldrevit_material_PHY_MATERIAL_PARAM_CONCRETE_COMPRESSION) = 4", scene);
        // Mass M1 is left out of the batch scene, while the model-scope export below does include
        // it.
        Assert.DoesNotContain("Mass M1", scene);
        // The linked file comes last, as a group at depth zero with its own level layer nested
        // inside it. Carriage returns are stripped first because StreamWriter.WriteLine ends lines
        // with Environment.NewLine.
        Assert.EndsWith("Group: Site link\n  Layer: Site Level\n    Group: Walls\n      Group: Retaining Wall\n" +
            "        Attribute: Element (LcRevitData_Element)\n          Id (LcRevitData_ElementId) = 101\n", scene.Replace("\r", ""));
    }

    [Fact]
    public void ServiceExportsEachScopeAndRefusesAMissingView()
    {
        // The number of 3D views is counted before the export so the test can check that a
        // model-scope export leaves it unchanged.
        int views = new FilteredElementCollector(m_host.Document).OfClass(typeof(View3D)).Count();
        string model = Service("model", new NavisworksExportOptions { ExportScope = NavisworksExportScope.Model });
        Assert.Contains("Group: Mass M1", model);
        Assert.Equal(views, new FilteredElementCollector(m_host.Document).OfClass(typeof(View3D)).Count());
        string view = Service("view", new NavisworksExportOptions { ExportScope = NavisworksExportScope.View, ViewId = m_host.View.Id });
        Assert.Contains("Group: Wall B", view);
        Assert.DoesNotContain("Mass M1", view);
        var selection = new NavisworksExportOptions { ExportScope = NavisworksExportScope.SelectedElements };
        selection.SetSelectedElementIds(new[] { m_host.Find("Door D1").Id });
        // A selection of only Door D1 keeps just its ancestors: layer, category, family and type.
        // The Where filter drops the attribute and property lines before the comparison.
        Assert.Equal(new[] { "Layer: Level 1", "  Group: Doors", "    Group: Single-Flush", "      Group: 0915 x 2134mm", "        Group: Door D1" },
            Service("selection", selection).Split('\n').Where(line => line.Contains("Group: ") || line.Contains("Layer: ")));
        // Both a null view id and an id that names no element must throw. The check below confirms
        // that neither attempt left a refused.nwc behind.
        foreach (ElementId missing in new[] { null, new ElementId(99999) })
        {
            Assert.Throws<Autodesk.Revit.Exceptions.InvalidOperationException>(() => m_host.Document.Export(m_folder, "refused",
                new NavisworksExportOptions { ExportScope = NavisworksExportScope.View, ViewId = missing }));
        }
        Assert.False(File.Exists(Path.Combine(m_folder, "refused.nwc")));
    }

    // Answers the save dialog from another thread, as a user would: a name to save, or null to cancel.
    private static void AnswerSaveDialog(string filename)
    {
        // Polls every 200 ms with no time limit for an open form titled Save As. IsBackground
        // keeps a thread that never finds one from holding the process open.
        new Thread(() =>
        {
            Form dialog = null;
            while (dialog == null)
            {
                Thread.Sleep(200);
                dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "Save As");
            }
            // Invoke runs the answer on the dialog's own UI thread, since WinForms controls may
            // only be touched from the thread that owns them.
            dialog.Invoke((MethodInvoker)delegate
            {
                if (filename == null)
                {
                    dialog.Close();
                    return;
                }
                // Flattens two levels, each top-level control followed by its direct children, so
                // controls nested deeper are not searched.
                Control[] controls = dialog.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>().Prepend(c)).ToArray();
                // The file name box is the combo box whose text ends in .nwc, which is the
                // suggested name.
                controls.OfType<ComboBox>().First(c => c.Text.EndsWith(".nwc")).Text = filename;
                controls.OfType<Button>().First(b => b.Text == "Save").PerformClick();
            });
        }) { IsBackground = true }.Start();
    }

    [Fact]
    public void CommandCancelledInTheSaveDialogWritesNothing()
    {
        // The answering thread has to start before Execute, because Execute does not return while
        // the dialog is open.
        AnswerSaveDialog(null);
        string message = null;
        using (var command = (IDisposable)Activator.CreateInstance(m_host.Commands["LcRevitExportCommand"]))
            Assert.Equal(Result.Cancelled, ((IExternalCommand)command).Execute(m_host.CommandData, ref message, new ElementSet()));
        Assert.Empty(Directory.GetFiles(m_folder));
    }

    [Fact]
    public void BoundCommandExportsTheActiveView()
    {
        string file = Path.Combine(m_folder, "bound.nwc");
        AnswerSaveDialog(file);
        // The file is read straight after PostCommand returns, so the test expects the export to
        // have finished by then.
        m_host.Application.PostCommand(RevitCommandId.LookupCommandId("ID_EXPORT_NWC"));
        Assert.Contains("Group: Wall B", File.ReadAllText(file));
    }

    [Fact]
    public void SwitchBackSelectsTheRequestedElementAndIgnoresAnUnknownId()
    {
        // The switch-back command watches this fixed path, and each request written there holds
        // one element id.
        string request = Path.Combine(Path.GetTempPath(), "nwswitchback.txt");
        Selection selection = m_host.Application.ActiveUIDocument.Selection;
        ElementId door = m_host.Find("Door D1").Id;
        string message = null;
        using (var command = (IDisposable)Activator.CreateInstance(m_host.Commands["LcActivateSwitchBack"]))
        {
            Assert.Equal(Result.Succeeded, ((IExternalCommand)command).Execute(m_host.CommandData, ref message, new ElementSet()));
            // The door's id comes first, then 99999, which names no element. The selection must
            // still hold only the door after the unknown id.
            foreach (string id in new[] { door.ToString(), "99999" })
            {
                File.WriteAllText(request, id);
                // Waits up to 50 × 100 ms, five seconds in all, for the command to consume the
                // request. The command must have deleted the file by the end.
                for (int wait = 0; wait < 50 && File.Exists(request); wait++)
                    Thread.Sleep(100);
                Assert.False(File.Exists(request));
                Assert.Equal(new[] { door }, selection.GetElementIds());
            }
        }
    }
}
