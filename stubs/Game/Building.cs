// Stand-in for the game's building system: properties, their tile grids and wall surfaces, grid items and the build manager.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Tiles;
using UnityEngine;

namespace Il2CppScheduleOne.Property
{
    public partial class Property : MonoBehaviour
    {
        public string PropertyName;
        public string PropertyCode;
        public bool IsOwned;
        /// <summary>Items beyond this distance from the local player are culled.</summary>
        public float CullDistance = 60f;
        public List<BuildableItem> BuildableItems = new();

        private void Update()
        {
            var player = PlayerScripts.Player.Local;
            if (!player) return;
            bool culled = Vector3.Distance(player.transform.position, transform.position) > CullDistance;
            foreach (var item in BuildableItems.ToArray()) if (item) item.SetCulled(culled);
        }
    }
}

namespace Il2CppScheduleOne.Tiles
{
    public struct Coordinate : IEquatable<Coordinate>
    {
        public int x, y;
        public Coordinate(int x, int y) { this.x = x; this.y = y; }
        public bool Equals(Coordinate o) => x == o.x && y == o.y;
        public override bool Equals(object o) => o is Coordinate c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(x, y);
    }

    public partial class CoordinateTilePair
    {
        public Coordinate coord;
        public Tile tile;
    }

    public partial class Tile : MonoBehaviour
    {
        public int x, y;
        public float AvailableOffset;
        public Grid OwnerGrid;
        public List<GridItem> BuildableOccupants = new();
        public List<Tile> OccupantTiles = new();
    }

    public partial class IndoorTile : Tile { }

    public partial class Grid : MonoBehaviour
    {
        public const float TileSize = 0.5f;
        /// <summary>The GUID the grid takes when it wakes.</summary>
        public string StaticGUID = "";
        public Guid GUID { get; private set; }
        private Property.Property _parentProperty;
        public Property.Property ParentProperty => _parentProperty;
        public List<Tile> Tiles = new();
        public List<CoordinateTilePair> CoordinateTilePairs = new();
        private Dictionary<Coordinate, Tile> _coordinateToTile = new();
        public int Width { get; private set; }
        public int Height { get; private set; }

        private void Awake()
        {
            GUID = Guid.TryParse(StaticGUID, out var guid) ? guid : Guid.NewGuid();
            _parentProperty ??= GetComponentInParent<Property.Property>();
            Tiles = new List<Tile>();
            CoordinateTilePairs = new List<CoordinateTilePair>();
            _coordinateToTile = new Dictionary<Coordinate, Tile>();
            foreach (var tile in GetComponentsInChildren<Tile>(true)) RegisterTile(tile);
            ProcessCoordinateDataPairs();
            SetGridSize();
        }

        public void RegisterTile(Tile tile)
        {
            Tiles.Add(tile);
            CoordinateTilePairs.Add(new CoordinateTilePair { coord = new Coordinate(tile.x, tile.y), tile = tile });
            tile.OwnerGrid = this;
        }

        public void ProcessCoordinateDataPairs()
        {
            foreach (var pair in CoordinateTilePairs) _coordinateToTile[pair.coord] = pair.tile;
        }

        public void SetGridSize()
        {
            if (Tiles.Count == 0) { Width = Height = 0; return; }
            int minX = int.MaxValue, maxX = int.MinValue, minY = int.MaxValue, maxY = int.MinValue;
            foreach (var t in Tiles) { minX = Math.Min(minX, t.x); maxX = Math.Max(maxX, t.x); minY = Math.Min(minY, t.y); maxY = Math.Max(maxY, t.y); }
            Width = maxX - minX + 1;
            Height = maxY - minY + 1;
        }

        public Tile GetTile(Coordinate coord) => _coordinateToTile.TryGetValue(coord, out var t) ? t : null;
    }
}

namespace Il2CppScheduleOne.EntityFramework
{
    public partial class BuildableItem : MonoBehaviour
    {
        public Property.Property ParentProperty;
        public bool IsCulled;

        public void SetCulled(bool culled)
        {
            IsCulled = culled;
            foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = !culled;
        }
    }

    public partial class GridItem : BuildableItem
    {
        public Grid OwnerGrid;
        public Vector2 OriginCoordinate;
        public int Rotation;
    }
}

namespace Il2CppScheduleOne.Building
{
    public enum EFace { Front, Back, Top, Bottom, Left, Right }

    public partial class Surface : MonoBehaviour
    {
        public enum ESurfaceType { Wall, Roof }

        public string BakedGUID;
        public Property.Property ParentProperty { get; set; }
        public ESurfaceType SurfaceType;
        public List<EFace> ValidFaces = new();
        public Guid GUID { get; private set; }

        private void Awake() => GUID = Guid.TryParse(BakedGUID, out var g) ? g : Guid.NewGuid();
    }

    public partial class TileIntersection
    {
        public Tile tile;
        public Vector3 worldPosition;
    }

    public partial class BuildManager : Singleton<BuildManager>
    {
        /// <summary>Places an item on a grid at a tile coordinate; the item belongs to the grid's property.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GridItem CreateGridItem(string itemID, Grid grid, Vector2 originCoordinate, int rotation, string guid = "")
        {
            var tile = grid.GetTile(new Coordinate((int)originCoordinate.x, (int)originCoordinate.y));
            var item = new GameObject(itemID).AddComponent<GridItem>();
            item.OwnerGrid = grid;
            item.ParentProperty = grid.ParentProperty;
            item.OriginCoordinate = originCoordinate;
            item.Rotation = rotation;
            item.transform.SetParent(grid.ParentProperty ? grid.ParentProperty.transform : grid.transform, false);
            item.transform.position = tile ? tile.transform.position : grid.transform.position;
            item.transform.rotation = grid.transform.rotation * Quaternion.Euler(0f, rotation, 0f);
            if (tile) tile.BuildableOccupants.Add(item);
            grid.ParentProperty?.BuildableItems.Add(item);
            return item;
        }
    }

    /// <summary>The grid placement step of building mode: finds the tile under the cursor and whether the item fits.</summary>
    public partial class BuildUpdate_Grid : MonoBehaviour
    {
        public TileIntersection _closestIntersection;
        public bool _validPosition;

        /// <summary>Valid when the closest tile is free and belongs to an owned property.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckIntersections()
        {
            var tile = _closestIntersection?.tile;
            _validPosition = tile != null && tile.BuildableOccupants.Count == 0 && tile.OwnerGrid != null
                && tile.OwnerGrid.ParentProperty != null && tile.OwnerGrid.ParentProperty.IsOwned;
        }
    }
}
