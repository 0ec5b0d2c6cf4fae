/*
 * Keeps a registry of sprite instances sorted into four categories, each in its own dictionary
 * keyed by an integer id. All Register methods draw ids from one shared counter, so ids are unique
 * across categories, and each returns a handle pairing the id with its category. Remove, Contains
 * and UpdateDynamic use the handle's category to pick the dictionary, so a handle only finds its
 * record in the category it was registered under. Clear empties every table and restarts the
 * numbering.
 */
using System;
using System.Collections.Generic;
using MyFourthGame.Engine;
using MyFourthGame.Engine.Rendering.OpenGL;

namespace MyFourthGame.Engine.Rendering
{
	public class GpuContentSystem
	{
	    public int StaticCount => _staticContent.Count;
	    public int DynamicCount => _dynamicContent.Count;
	    public int TerrainCount => _terrainContent.Count;
	    public int UiCount => _uiContent.Count;

	    /// <summary>
	    /// Starts at 1 and only grows between Clear calls, so no two live records share an id, even
	    /// across categories.
	    /// </summary>
	    private int _nextId = 1;

	    private readonly Dictionary<int, GpuContentRecord> _staticContent = new Dictionary<int, GpuContentRecord>();
	    private readonly Dictionary<int, GpuContentRecord> _dynamicContent = new Dictionary<int, GpuContentRecord>();
	    private readonly Dictionary<int, GpuContentRecord> _terrainContent = new Dictionary<int, GpuContentRecord>();
	    private readonly Dictionary<int, GpuContentRecord> _uiContent = new Dictionary<int, GpuContentRecord>();

	    public GpuContentHandle RegisterStatic(GpuSpriteInstance instance)
	    {
	        return Register(instance, GpuContentType.Static);
	    }

	    public GpuContentHandle RegisterDynamic(GpuSpriteInstance instance)
	    {
	        return Register(instance, GpuContentType.Dynamic);
	    }

	    public GpuContentHandle RegisterTerrain(GpuSpriteInstance instance)
	    {
	        return Register(instance, GpuContentType.Terrain);
	    }

	    public GpuContentHandle RegisterUI(GpuSpriteInstance instance)
	    {
	        return Register(instance, GpuContentType.UI);
	    }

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

	    public void Clear()
	    {
	        _staticContent.Clear();
	        _dynamicContent.Clear();
	        _terrainContent.Clear();
	        _uiContent.Clear();
	        // Because ids restart at 1, a handle kept from before Clear can match a record
	        // registered afterwards; an old Dynamic handle with id 1 would find the next Dynamic
	        // registration.
	        _nextId = 1;
	    }

		private GpuContentHandle Register(GpuSpriteInstance instance, GpuContentType type)
		{
		    int id = _nextId++;
		
		    GpuContentRecord record = new GpuContentRecord
		    {
		        Id = id,
		        Type = type,
		        Instance = instance,
		        Active = true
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
		
		    return new GpuContentHandle
		    {
		        Id = id,
		        Type = type
		    };
		}

	    public bool UpdateDynamic(GpuContentHandle handle, GpuSpriteInstance instance)
	    {
	        // A handle of another category is rejected even if its id also exists in the dynamic
	        // table, since ids come from one counter shared by all categories.
	        if (handle.Type != GpuContentType.Dynamic)
	            return false;
	
	        if (!_dynamicContent.TryGetValue(handle.Id, out var record))
	            return false;
	
	        // Writing the record back keeps the change when GpuContentRecord is a value type; for
	        // a class it simply stores the same reference again.
	        record.Instance = instance;
	        _dynamicContent[handle.Id] = record;
	        return true;
	    }
	}
}
