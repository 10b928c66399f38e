/*
 * Keeps an ordered list of mapping rows and runs them in list order. Map copies values from a data
 * dictionary into a part, and RevMap copies a part back into a dictionary. Subclass constructors
 * fill the list, and because base constructors run first, base rows come before derived ones.
 */
using System.Collections.Generic;
using QUADATO.Harness.Common;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.MasterData.Mapping.Property.MappingRows;

namespace QUADATO.Harness.StdProviders.MasterData.Mapping.Property
{
    public abstract class MappingBase : IMapping
    {
        protected readonly List<MappingRowBase> _mappingRows;

        /// <summary>
        /// Returns the live list rather than a copy, so any change a caller makes alters what Map
        /// and RevMap run.
        /// </summary>
        public List<MappingRowBase> MappingRows
        {
            get { return _mappingRows; }
        }

        protected static Hpd Hpd
        {
            get { return TableList.HpdCpm; }
        }

        protected static Cpm Cpm
        {
            get { return TableList.Cpm; }
        }

        protected MappingBase()
        {
            _mappingRows = new List<MappingRowBase>();
        }

        /// <summary>
        /// Stops at the first row that returns false and logs that row's type. Rows before it have
        /// already written to the part, and rows after it never run.
        /// </summary>
        public virtual bool Map(MasterDataProcessorDict dataDict, GenericPart part)
        {
            foreach (var item in _mappingRows)
            {
                if (!item.Map(dataDict, part))
                {
                    Log.Write(item.GetType() + " FAILED", Log.VerbosityLevel.INFORMATIONS);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Short-circuits exactly as Map does, in the same row order.
        /// </summary>
        public virtual bool RevMap(GenericPart part, MasterDataProcessorDict dataDict)
        {
            foreach (var item in _mappingRows)
            {
                if (!item.RevMap(part, dataDict))
                {
                    Log.Write(item.GetType() + " FAILED", Log.VerbosityLevel.INFORMATIONS);
                    return false;
                }
            }
            return true;
        }
    }
}
