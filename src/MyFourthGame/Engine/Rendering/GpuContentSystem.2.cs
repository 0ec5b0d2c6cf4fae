using System.Collections.Generic;

namespace MyFourthGame.Engine.Rendering
{
    /// <summary>
    /// Tracks GPU content (sprites, terrain tiles, UI elements) by content type.
    /// 
    /// Content types:
    /// - Static: Terrain, structures
    /// - Dynamic: Animated sprites, particles
    /// - Terrain: Tilemaps
    /// - UI: Interface elements
    /// </summary>
    public class GpuContentSystem
    {
        // Track content by type
        private readonly Dictionary<int, GpuContentRecord> _staticContent = new Dictionary<int, GpuContentRecord>();
        /// <summary>
        /// A record lives in exactly one dictionary, chosen by its content type; ids are shared
        /// across all four.
        /// </summary>
        private readonly Dictionary<int, GpuContentRecord> _dynamicContent = new Dictionary<int, GpuContentRecord>();
        private readonly Dictionary<int, GpuContentRecord> _terrainContent = new Dictionary<int, GpuContentRecord>();
        private readonly Dictionary<int, GpuContentRecord> _uiContent = new Dictionary<int, GpuContentRecord>();

        // Next content ID
        private int _nextId = 1;

        /// <summary>
        /// Get static content count.
        /// </summary>
        public int StaticCount => _staticContent.Count;

        /// <summary>
        /// Get dynamic content count.
        /// </summary>
        public int DynamicCount => _dynamicContent.Count;

        /// <summary>
        /// Get terrain content count.
        /// </summary>
        public int TerrainCount => _terrainContent.Count;

        /// <summary>
        /// Get UI content count.
        /// </summary>
        public int UiCount => _uiContent.Count;

        /// <summary>
        /// Register a static sprite (terrain, structures).
        /// </summary>
        public GpuContentHandle RegisterStatic(GpuSpriteInstance instance)
        {
            return Register(instance, GpuContentType.Static);
        }

        /// <summary>
        /// Register a dynamic sprite (animated, particles).
        /// </summary>
        public GpuContentHandle RegisterDynamic(GpuSpriteInstance instance)
        {
            return Register(instance, GpuContentType.Dynamic);
        }

        /// <summary>
        /// Register a terrain tile.
        /// </summary>
        public GpuContentHandle RegisterTerrain(GpuSpriteInstance instance)
        {
            return Register(instance, GpuContentType.Terrain);
        }

        /// <summary>
        /// Register a UI element.
        /// </summary>
        public GpuContentHandle RegisterUI(GpuSpriteInstance instance)
        {
            return Register(instance, GpuContentType.UI);
        }

        /// <summary>
        /// Remove content by handle.
        /// </summary>
        public bool Remove(GpuContentHandle handle)
        {
            switch (handle.Type)
            {
                case GpuContentType.Static:
                    return _staticContent.Remove(handle.Id);
                case GpuContentType.Dynamic:
                    return _dynamicContent.Remove(handle.Id);
                case GpuContentType.Terrain:
                    return _terrainContent.Remove(handle.Id);
                case GpuContentType.UI:
                    return _uiContent.Remove(handle.Id);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Check if content exists.
        /// </summary>
        public bool Contains(GpuContentHandle handle)
        {
            switch (handle.Type)
            {
                case GpuContentType.Static:
                    return _staticContent.ContainsKey(handle.Id);
                case GpuContentType.Dynamic:
                    return _dynamicContent.ContainsKey(handle.Id);
                case GpuContentType.Terrain:
                    return _terrainContent.ContainsKey(handle.Id);
                case GpuContentType.UI:
                    return _uiContent.ContainsKey(handle.Id);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Clear all content.
        /// </summary>
        public void Clear()
        {
            _staticContent.Clear();
            _dynamicContent.Clear();
            _terrainContent.Clear();
            _uiContent.Clear();
            // Resetting the counter lets handles from before Clear match content registered after
            // it.
            _nextId = 1;
        }

        /// <summary>
        /// Register content (internal helper).
        /// </summary>
        private GpuContentHandle Register(GpuSpriteInstance instance, GpuContentType type)
        {
            // Ids start at 1 and are not reused until Clear, so 0 stays free as the invalid handle
            // value.
            int id = _nextId++;
            var record = new GpuContentRecord
            {
                Id = id,
                Type = type,
                Active = true,
                Instance = instance
            };

            switch (type)
            {
                case GpuContentType.Static:
                    _staticContent[id] = record;
                    break;
                case GpuContentType.Dynamic:
                    _dynamicContent[id] = record;
                    break;
                case GpuContentType.Terrain:
                    _terrainContent[id] = record;
                    break;
                case GpuContentType.UI:
                    _uiContent[id] = record;
                    break;
            }

            // The handle keeps the type so that Remove and Contains look only in the matching
            // dictionary.
            return new GpuContentHandle { Id = id, Type = type };
        }

        /// <summary>
        /// Update dynamic content instance (e.g. animated sprite state).
        /// </summary>
        public bool UpdateDynamic(GpuContentHandle handle, GpuSpriteInstance instance)
        {
            // A handle of any other type is refused even if its id exists elsewhere.
            if (handle.Type != GpuContentType.Dynamic)
                return false;

            if (!_dynamicContent.TryGetValue(handle.Id, out var record))
                return false;

            record.Instance = instance;
            // The record is written back because TryGetValue returns a copy when the record is a
            // value type.
            _dynamicContent[handle.Id] = record; // struct copy back to dictionary
            return true;
        }
    }
}
