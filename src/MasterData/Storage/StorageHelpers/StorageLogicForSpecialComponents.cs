/*
 * Base logic for special components, which have no connection-point pattern and create no
 * renderables. Subclasses supply DefaultFuncDefId and DefaultFuncDefGroup, and AddDefaultFuncDef
 * combines these into the default function definition. GetSimpleFunctionRowTypeDict gives
 * subclasses a numbered row-type map built from a fixed formula.
 */
using System.Collections.Generic;
using QUADATO.Harness.Core.Collections;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.PartSelection;
using QUADATO.Harness.Core.PartSelection.QueryDefinitions;
using QUADATO.Harness.Core.Settings;
using QUADATO.Harness.Graphics.Geometrics;
using QUADATO.Harness.Graphics.GraphicsControls;
using QUADATO.Harness.Graphics.LoadContext;
using QUADATO.Harness.MathLib.Geometries;
using QUADATO.Harness.PlatformCore;
using QUADATO.Harness.PlatformCore.Enums;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using QUADATO.Harness.StdProviders.Storage;
using System.Data;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Common.IoC;
using QUADATO.Harness.Core.Extensions;
using QUADATO.Harness.IO.Extensions;
using QUADATO.Harness.PlatformCore.Helpers;
using QUADATO.Harness.Graphics.Renderables.Lib3D;
using FilenameFilter = QUADATO.Harness.IO.FileSystem.FilenameFilter;

namespace QUADATO.Harness.StdProviders.MasterData.Storage.StorageHelpers
{
    public abstract class StorageLogicForSpecialComponents : StorageLogicForNamelessCO
    {
        internal override bool HasConnectionPointPattern => false;

        /// <summary>
        /// The body is empty, so storing a special component adds no renderables.
        /// </summary>
        protected override void CreateRenderables(MasterDataStorage storage, int fid, int fakeFid,
            List<PinInfo> pins, int currentFid, IDbTransaction transaction)
        {
        }

        protected override void AddDefaultFuncDef(SqlData data, int cpdCount)
        {
            // DefaultFuncDefGroup is called with its default argument of -1. In
            // StorageLogicForSimpleComponent this gives group 99.
            var fgi = new StorageLogicForConnector.FuncDefGroupAndId {FunctionId = DefaultFuncDefId, FunctionGroup = DefaultFuncDefGroup()};
            AddFuncDef(data, fgi, cpdCount);
        }

        /// <summary>
        /// Maps x = 1..numberOfGroupTypes to 1000 + (startCountOfConnectionPoints + x - 1) * 10.
        /// With 2 and 2, x = 1 gives 1020 and x = 2 gives 1030. A count of zero or less gives an
        /// empty map.
        /// </summary>
        protected DictionaryBidirectional<int, int> GetSimpleFunctionRowTypeDict(int numberOfGroupTypes, int startCountOfConnectionPoints=2)
        {
            var dict = new DictionaryBidirectional<int, int>();
            var min = 1000;
            for (var x = 1; x <= numberOfGroupTypes; x++)
            {
                dict.Add(x, min+(startCountOfConnectionPoints + x-1)*10);
            }
            return dict;
        }

        /// <summary>
        /// Passes false to the StorageLogicForNamelessCO constructor for every special component.
        /// </summary>
        protected StorageLogicForSpecialComponents() : base(false)
        {
        }
    }
}
