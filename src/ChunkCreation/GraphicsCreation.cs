/*
 * Builds default 3D renderables for connectable objects: a box that is sized from pin size and pin
 * count when no dimensions are given, and a pin whose model type comes from the part category. The
 * two shorter box overloads chain into the full one. They fill in the configured pin size, a
 * single pin and an invalid origin, which makes the full overload derive the origin from the box
 * dimensions. Names come from the Instance indexer keyed by "Graphics" and the renderable type
 * name, and colors come from library settings.
 */
using QUADATO.Harness.Core.Extensions;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Settings;
using QUADATO.Harness.Graphics.Renderables;
using QUADATO.Harness.Graphics.Renderables.Lib3D;
using QUADATO.Harness.MathLib;
using System;
using static QUADATO.Harness.Common.Singleton<QUADATO.Harness.Common.LrsSystem.LRS>;

namespace QUADATO.Harness.StdProviders.ChunkCreation
{
    public static class GraphicsCreation
    {
        public static R3DBox GetDefaultConnectableObjectBox(RenderableParams rp, Vector3? boxDimensions)
        {
            return GetDefaultConnectableObjectBox(rp, (float)LibrarySettings.Instance.PinSize.NumVal, 1, boxDimensions);
        }

        public static R3DBox GetDefaultConnectableObjectBox(RenderableParams rp, float pinSize, int numOfPins, Vector3? boxDimensions)
        {
            return GetDefaultConnectableObjectBox(rp, pinSize, numOfPins, boxDimensions, Point3.Invalid);
        }

        public static R3DBox GetDefaultConnectableObjectBox(RenderableParams rp, float pinSize, int numOfPins, Vector3? boxDimensions, Point3 origin)
        {
            if (!boxDimensions.HasValue)
            {
                float boxHeight = pinSize * 5;
                // The side grows with the ceiling of the square root of the pin count plus one.
                // For example, pinSize 2 and 10 pins give (4+1)*2 = 10, and boxHeight is also 10,
                // so the dimensions become (20, 20, 2.5). One pin gives 4, which is raised to
                // boxHeight.
                float length = (float)((Math.Ceiling(Math.Sqrt(numOfPins)) + 1) * pinSize);
                if (length < boxHeight)
                    length = boxHeight;
                boxDimensions = new Vector3(2 * length, 2 * length, boxHeight * 0.25f);
            }
            Vector3 dims = boxDimensions.Value;

            if (!origin.IsValid())
            {
                // The origin is set to minus half the X and Y extents and minus the full Z extent.
                // For example, dimensions (20, 20, 2.5) give (-10, -10, -2.5).
                origin = new Point3(-dims.X / 2, -dims.Y / 2, -dims.Z);
            }

            return new R3DBox(origin, dims, Vector3.Zero, rp)
            { Name = Instance["Graphics", nameof(R3DBox), ""], Color = LibrarySettings.Instance.DefaultColor };
        }

        public static R3DPinBase GetPinRenderable(RenderableParams rndParams, Point3 center, float size, CategoryType category)
        {
            // The pin model type is taken from the category, so the same call yields different pin
            // models for different categories.
            PinType pinTypeForModel = category.GetPinType();
            return new R3DPin(center, size, Vector3.Zero, rndParams, pinTypeForModel) { Name = Instance["Graphics", nameof(R3DPin), ""], Color = LibrarySettings.Instance.PinColor };
        }
    }
}
