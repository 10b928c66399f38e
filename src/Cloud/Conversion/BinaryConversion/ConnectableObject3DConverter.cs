/*
 * Turns a parsed part and its pins into a scene node. Each pin becomes a pin renderable at its
 * parsed position, named and identified from its PinInfo. When at least one pin exists, a box is
 * added whose size and origin come from the part's HEIGHT/WIDTH/DEPTH and
 * XPOSITION/YPOSITION/ZPOSITION properties. If any of the three size or position properties is
 * missing, that aspect falls back to the defaults computed in GraphicsCreation.
 * NumericPropertyConverter reads a property's numeric value as a float, and a missing property
 * counts as zero.
 */
using QUADATO.Harness.Core.Library.ImportExport.HdzImport;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.Settings;
using QUADATO.Harness.Graphics.Geometrics;
using QUADATO.Harness.Graphics.LoadContext;
using QUADATO.Harness.Graphics.Renderables;
using QUADATO.Harness.Graphics.Renderables.Common;
using QUADATO.Harness.Graphics.Renderables.Lib3D;
using QUADATO.Harness.MathLib;
using QUADATO.Harness.StdProviders.ChunkCreation;
using System.Collections.Generic;
using System.Linq;

namespace QUADATO.Harness.StdProviders.Cloud.Conversion.BinaryConversion
{
    /// <summary>
    /// Creates a 3D graphic representation of the pins in a GenericPart.
    /// </summary>
    /// <seealso cref="SymbolsProvider"/>
    public class ConnectableObject3DConverter
    {
        /// <summary>
        /// Creates a 3D graphic representation of the pins in a part.
        /// </summary>
        /// <param name="part">The part with the graphic parts.</param>
        /// <param name="pins">The pints parsed from the part.</param>
        /// <param name="context">The loading context.</param>
        /// <returns>The graphic representation.</returns>
        public SceneNode Convert3D(HdzPart part, List<System.Tuple<PinInfo, CloudPinRepresentation>> pins, LoadingContext context)
        {
            SceneNode root = SceneNode.CreateNewNode(context);

            RenderableParams rps = new RenderableParams
            {
                LoadingContext = context
            };

            // The pin size is read once from settings and is used both for every pin renderable
            // and for the default box sizing.
            float sizeOfPin = (float)LibrarySettings.Instance.PinSize.NumVal;
            foreach (var pin in pins)
            {
                Point3 pinCenter = new Point3(pin.Item2.Position);
                R3DPinBase pin3D = GraphicsCreation.GetPinRenderable(rps, pinCenter, sizeOfPin, part.CategoryType);
                pin3D.Name = pin.Item1.Name;
                // The renderable receives the ID of its PinInfo, so the graphic and the pin
                // information share one identifier.
                pin3D.CreateNewID(true, true, pin.Item1.ID);
                root.Renderable.Add(pin3D);
            }

            // The box is added only when there are pins, so an empty list returns a node with no
            // renderables.
            if (pins.Any())
            {
                AddDefaultBox(root, rps, sizeOfPin, pins.Count, part);
            }

            return root;
        }

        private void AddDefaultBox(SceneNode root, RenderableParams rps, float sizeOfPin, int countOfPins, HdzPart part)
        {
            root.Renderable.Add(GraphicsCreation.GetDefaultConnectableObjectBox(rps, sizeOfPin, countOfPins, GetBoxDimensions(part), GetBoxOrigin(part)));
        }

        private Point3 GetBoxOrigin(HdzPart part)
        {
            // All three coordinates are required. If any is missing, Point3.Invalid is returned,
            // and the box origin is then derived from its dimensions.
            var X = part.Properties.FirstWhereNameIs("XPOSITION");
            var Y = part.Properties.FirstWhereNameIs("YPOSITION");
            var Z = part.Properties.FirstWhereNameIs("ZPOSITION");

            if (X is null || Y is null || Z is null)
            {
                return Point3.Invalid;
            }

            return new Point3(NumericPropertyConverter.ConvertToFloat(X), NumericPropertyConverter.ConvertToFloat(Y), NumericPropertyConverter.ConvertToFloat(Z));
        }

        private Vector3? GetBoxDimensions(HdzPart part)
        {
            HdzProperty height = part.Properties.FirstWhereNameIs("HEIGHT");
            HdzProperty width = part.Properties.FirstWhereNameIs("WIDTH");
            HdzProperty depth = part.Properties.FirstWhereNameIs("DEPTH");

            if (height is null || width is null || depth is null)
            {
                return null;
            }

            // WIDTH maps to X, DEPTH to Y and HEIGHT to Z. If any of the three is missing, null is
            // returned and the box is sized from the pin count.
            return new Vector3(NumericPropertyConverter.ConvertToFloat(width), NumericPropertyConverter.ConvertToFloat(depth), NumericPropertyConverter.ConvertToFloat(height));
        }
    }

    /// <summary>
    /// Convenience class to convert the numeric value of a property to a single precision value.
    /// A missing property yields zero.
    /// </summary>
    public static class NumericPropertyConverter
    {
        public static float ConvertToFloat(HdzProperty? property)
        {
            // A null property or a null numeric value both yield 0.
            return (float)(property?.NumVal ?? 0);
        }
    }
}
