using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using RalvaNo.Core.Platform;

namespace RalvaNo.AutoCAD
{
    /// <summary>
    /// Inserts a downloaded drawing into the active one: the DWG becomes the block definition
    /// blockName, and a reference to it goes where the user picks, on the given layer.
    /// </summary>
    public sealed class AutoCadPlatformAdapter : ICadPlatformAdapter
    {
        public bool InsertBlock(string dwgPath, string blockName, string? layer)
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            Database database = document.Database;
            // The palette works outside a command, so the drawing is locked for the change.
            using (document.LockDocument())
            {
                PromptPointResult pick = document.Editor.GetPoint(new PromptPointOptions("\nInsertion point: "));
                if (pick.Status != PromptStatus.OK)
                {
                    return false;
                }

                using (Database source = new Database(false, true))
                {
                    source.ReadDwgFile(dwgPath, FileShare.Read, true, "");
                    ObjectId blockId = database.Insert(blockName, source, true);
                    using (Transaction transaction = database.TransactionManager.StartTransaction())
                    {
                        BlockReference reference = new BlockReference(pick.Value, blockId);
                        if (!string.IsNullOrEmpty(layer))
                        {
                            // AutoCAD refuses a layer the drawing doesn't have, so a missing one is
                            // created first.
                            LayerTable layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForWrite);
                            if (!layers.Has(layer!))
                            {
                                LayerTableRecord record = new LayerTableRecord { Name = layer! };
                                layers.Add(record);
                                transaction.AddNewlyCreatedDBObject(record, true);
                            }

                            reference.Layer = layer!;
                        }

                        BlockTableRecord space = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
                        space.AppendEntity(reference);
                        transaction.AddNewlyCreatedDBObject(reference, true);
                        transaction.Commit();
                    }
                }
            }

            return true;
        }
    }
}
