/*
 * Connects storage to scene graphs. DeserializeScene loads a part's 3D graphics from an open fid
 * into a new scene node. It then sets IsSaved on every shared geometry referenced anywhere in the
 * loaded tree. SerializeScene writes a scene through a SceneLoaderStd bound to the given fid and
 * then disposes the scene root.
 */
using System.Collections.Generic;
using System.Linq;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Graphics;
using QUADATO.Harness.Graphics.Geometrics;
using QUADATO.Harness.Graphics.Geometrics.Geometries.Base;
using QUADATO.Harness.Graphics.LoadContext;
using QUADATO.Harness.Graphics.Serializers;
using QUADATO.Harness.StdProviders.Interfaces;

namespace QUADATO.Harness.StdProviders.Storage
{
	public static class StorageGraphicsExtensions
	{
		internal static SceneNode DeserializeScene<T>(this StorageReadWrite<IStorageIdentifiable<T>,T> storage,  int fid, LoadingContext context)
		{
			Dictionary<string, string> _;
			var sceneNode = SceneNode.CreateNewNode(context);
			LibPartLoader.LoadEntityGraphics3D(null, context, fid, storage, sceneNode.Renderable, false, out _);

			// Geometry references that resolve to no shared geometry are dropped before marking.
			sceneNode.AllSubNodes().ToArray()
				.SelectMany(n => 
							n.Geometries.OfType<IGeometryReference>().Select(g => g.GetSharedGeometry(n)))
				.WhereNotNull()
				.ForEach(g => g.IsSaved = true);
			return sceneNode;
		}


		internal static void SerializeScene<T>(this StorageReadWrite<IStorageIdentifiable<T>, T> storage, int fakeFid, SceneNode root)
		{
			var loader = root.Loader as SceneLoaderStd;
			// An existing standard loader is reused: its old serializer is disposed and it is
			// rebound to the new fid; otherwise a new loader is built over this storage.
			if(loader != null) {
				loader.Serializer.Dispose();
				loader.FID = fakeFid;
			}else
				loader = new SceneLoaderStd(storage, "MainStruct", true){ FID = fakeFid };
			var serializer = loader.Serializer as ISceneNodeSerializer;
			if(serializer != null) {
				serializer.Serialize(root);
				serializer.Dispose();
			}
			// The root is disposed even when no scene serializer was available, so callers must
			// not use it afterwards.
			root.Dispose();
		}
	}
}
