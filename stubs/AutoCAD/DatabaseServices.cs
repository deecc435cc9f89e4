// Stand-in for AutoCAD's Autodesk.AutoCAD.DatabaseServices: a drawing that keeps its layers,
// block definitions and block references in memory. A DWG file is not parsed: reading one checks
// that it is there and remembers its path. Only what the RalvaNo plug-in calls, plus the lists the
// command line's drawing is read back through.
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead,
        ForWrite,
    }

    /// <summary>Refers to one object of a drawing.</summary>
    public readonly struct ObjectId
    {
        internal ObjectId(DBObject target)
        {
            Target = target;
        }

        internal DBObject Target { get; }
    }

    public abstract class DBObject
    {
    }

    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
    }

    public sealed class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
        }

        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get; }
        public string Name => ((BlockTableRecord)BlockTableRecord.Target).Name;
    }

    public sealed class BlockTableRecord : DBObject
    {
        private readonly List<Entity> _entities = new List<Entity>();

        public string Name { get; set; } = "";
        /// <summary>The drawing file the definition was read from, if any.</summary>
        public string? SourcePath { get; internal set; }
        public IReadOnlyList<Entity> Entities => _entities;

        public ObjectId AppendEntity(Entity entity)
        {
            _entities.Add(entity);
            return new ObjectId(entity);
        }
    }

    public sealed class LayerTableRecord : DBObject
    {
        public string Name { get; set; } = "";
    }

    public sealed class LayerTable : DBObject
    {
        private readonly Dictionary<string, LayerTableRecord> _layers =
            new Dictionary<string, LayerTableRecord>(StringComparer.OrdinalIgnoreCase);

        public bool Has(string name) => _layers.ContainsKey(name);

        public ObjectId Add(LayerTableRecord record)
        {
            if (Has(record.Name)) throw new ArgumentException("Duplicate layer name: " + record.Name);
            _layers.Add(record.Name, record);
            return new ObjectId(record);
        }
    }

    public sealed class Database : IDisposable
    {
        private readonly Dictionary<string, BlockTableRecord> _blocks =
            new Dictionary<string, BlockTableRecord>(StringComparer.OrdinalIgnoreCase);
        private readonly LayerTable _layers = new LayerTable();
        private readonly BlockTableRecord _modelSpace = new BlockTableRecord { Name = "*Model_Space" };
        private string? _readFrom;

        /// <summary>A default drawing has layer "0".</summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            if (buildDefaultDrawing) _layers.Add(new LayerTableRecord { Name = "0" });
            TransactionManager = new TransactionManager();
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId CurrentSpaceId => new ObjectId(_modelSpace);
        public ObjectId LayerTableId => new ObjectId(_layers);
        public BlockTableRecord ModelSpace => _modelSpace;
        /// <summary>The block definitions, by name.</summary>
        public IReadOnlyDictionary<string, BlockTableRecord> Blocks => _blocks;

        public void ReadDwgFile(string fileName, FileShare shareMode, bool allowCPConversion, string password)
        {
            using (new FileStream(fileName, FileMode.Open, FileAccess.Read, shareMode))
            {
            }
            _readFrom = fileName;
        }

        /// <summary>Defines, or redefines, the block blockName from the source drawing.</summary>
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            if (!_blocks.TryGetValue(blockName, out var block))
                _blocks.Add(blockName, block = new BlockTableRecord { Name = blockName });
            block.SourcePath = dataBase._readFrom;
            return new ObjectId(block);
        }

        public void Dispose()
        {
        }
    }

    public sealed class TransactionManager
    {
        public Transaction StartTransaction() => new Transaction();
    }

    /// <summary>Changes land as they are made; Commit and Dispose only end the transaction.</summary>
    public sealed class Transaction : IDisposable
    {
        public DBObject GetObject(ObjectId id, OpenMode mode) => id.Target;

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
        }

        public void Commit()
        {
        }

        public void Dispose()
        {
        }
    }
}
