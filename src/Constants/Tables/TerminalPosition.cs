/*
 * Names the TerminalPosition table's columns as keys: position and direction vectors, wiring
 * limits, torque and stripping data, and device links. Every key is assigned once in the
 * constructor from TableName and a fixed column name. Several property names differ from their
 * columns, so when tracing data, look up the column string rather than the property name.
 */
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;

namespace QUADATO.Harness.StdProviders.Constants.Tables
{
    public class TerminalPosition : Table
    {
        public TerminalPosition(string prefix) : base(prefix, "TerminalPosition")
        {
            Id = new TableColumnKey(TableName, "id");
            Position = new TableColumnKey(TableName, "pos");
            Name = new TableColumnKey(TableName, "name");
            // The X, Y and Z position and direction keys map to xpos/ypos/zpos and xdir/ydir/zdir.
            XPosition = new TableColumnKey(TableName, "xpos");
            YPosition = new TableColumnKey(TableName, "ypos");
            ZPosition = new TableColumnKey(TableName, "zpos");
            XDirection = new TableColumnKey(TableName, "xdir");
            YDirection = new TableColumnKey(TableName, "ydir");
            ZDirection = new TableColumnKey(TableName, "zdir");
            AdditionalLength = new TableColumnKey(TableName, "additionallength");
            Level = new TableColumnKey(TableName, "level");
            // ConnectionType and TargetInfo, which is assigned further down, both map to
            // "targetinfo", so they are two keys for the same column.
            ConnectionType = new TableColumnKey(TableName, "targetinfo");
            // RoutingDirection reads "direction" and ConnectionCategory reads "typeofterminal".
            RoutingDirection = new TableColumnKey(TableName, "direction");
            ConnectionCategory = new TableColumnKey(TableName, "typeofterminal");
            // ConnectionDimenstion and TerminalSize both map to "terminalsize", so changing the
            // column string on one line leaves the other key on the old column.
            ConnectionDimenstion = new TableColumnKey(TableName, "terminalsize");
            MinCrossSection = new TableColumnKey(TableName, "mincrosssection");
            MaxCrossSection = new TableColumnKey(TableName, "maxcrosssection");
            // MaxNumberOfConnections maps to "maxwirecount" and DualSleevePrescribed to
            // "twinsleeve".
            MaxNumberOfConnections = new TableColumnKey(TableName, "maxwirecount");
            DualSleevePrescribed = new TableColumnKey(TableName, "twinsleeve");
            // The AWG limits are separate columns from MinCrossSection and MaxCrossSection, marked
            // by an "awg" suffix.
            MinAWG = new TableColumnKey(TableName, "mincrosssectionawg");
            MaxAWG = new TableColumnKey(TableName, "maxcrosssectionawg");
            // SocketSize reads the "screwdrives" column.
            SocketSize = new TableColumnKey(TableName, "screwdrives");
            MinTighteningTorque = new TableColumnKey(TableName, "mintorque");
            MaxTighteningTorque = new TableColumnKey(TableName, "maxtorque");
            StrippingLength = new TableColumnKey(TableName, "strippinglength");
            // BusInterfaceName maps to "plcbusinterface".
            BusInterfaceName = new TableColumnKey(TableName, "plcbusinterface");
            DeviceTag = new TableColumnKey(TableName, "devicetag");
            // TerminalSize and TargetInfo are set last but declared before Level below; the order
            // of declarations does not affect the mapping.
            TerminalSize = new TableColumnKey(TableName, "terminalsize");
            TargetInfo = new TableColumnKey(TableName, "targetinfo");
        }
        public TableColumnKey Id { get; }
        public TableColumnKey Position { get; }
        public TableColumnKey Name { get; }
        public TableColumnKey XPosition { get; }
        public TableColumnKey YPosition { get; }
        public TableColumnKey ZPosition { get; }
        public TableColumnKey XDirection { get; }
        public TableColumnKey YDirection { get; }
        public TableColumnKey ZDirection { get; }
        public TableColumnKey AdditionalLength { get; }
        public TableColumnKey TerminalSize { get; }
        public TableColumnKey TargetInfo { get; }
        public TableColumnKey Level { get; }
        public TableColumnKey ConnectionType { get; }
        public TableColumnKey RoutingDirection { get; }
        public TableColumnKey ConnectionCategory { get; }
        public TableColumnKey ConnectionDimenstion { get; }
        public TableColumnKey MinCrossSection { get; }
        public TableColumnKey MaxCrossSection { get; }
        public TableColumnKey MaxNumberOfConnections { get; }
        public TableColumnKey DualSleevePrescribed { get; }
        public TableColumnKey MinAWG { get; }
        public TableColumnKey MaxAWG { get; }
        public TableColumnKey SocketSize { get; }
        public TableColumnKey MinTighteningTorque { get; }
        public TableColumnKey MaxTighteningTorque { get; }
        public TableColumnKey StrippingLength { get; }
        public TableColumnKey BusInterfaceName { get; }
        public TableColumnKey DeviceTag { get; }
    }
}
