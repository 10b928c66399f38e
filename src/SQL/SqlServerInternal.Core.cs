/*
 * Data access for a parts library held in SQL Server. Connect opens two connections, checks
 * permissions, creates or upgrades the schema, loads the property and manufacturer caches and
 * records the last-update stamp. Most methods build SQL text with values quoted through ResS and
 * run it on the shared _cmd through ExecQuery, GetFirstRec or FillReader. Each FillReader call
 * closes whatever reader _idr still holds, so readers must be drained before the next query. The
 * cache loaders read through a second command and reader on the other connection, so they can run
 * while _idr is open. An ALOCK table with a timer heartbeat coordinates writers, and the same
 * timer polls dbconfig.lastupdate to raise library-changed events.
 */
#region Usings
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Common.IoC;
using QUADATO.Harness.Common.Utils;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Controls;
using QUADATO.Harness.Core.Events;
using QUADATO.Harness.Core.Extensions;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Library.Collections;
using QUADATO.Harness.Core.Library.Exceptions;
using QUADATO.Harness.Core.Library.Interfaces;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.Utils;
using QUADATO.Harness.MathLib.Utils;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.StdProviders.SqlCommon;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using Timer = System.Windows.Forms.Timer;
#endregion
namespace QUADATO.Harness.StdProviders.SQL
{
    internal partial class SqlServerInternal
    {
        #region Private variables
        /// <summary>
        /// Primary connection. Every ExecQuery, GetFirstRec and FillReader call, and the
        /// parameterised binary-data commands, run against it. _con2 with _cmd2 and _idr2 is a
        /// second session used only by FillReader2, so Prop_ReadAllProps and Com_LoadCompanies can
        /// read while a reader on _idr is still open.
        /// </summary>
        private SqlConnection _con;
        // connection
        private SqlConnection _con2;
        // connection
        private SqlCommand _cmd;
        // command
        private SqlCommand _cmd2;
        // command
        private SqlDataReader _idr;
        // reader
        private SqlDataReader _idr2;
        // reader
        private UpgradeLibraryForm _upgradForm;
        /// <summary>
        /// Connection object handed to Connect. SqlHelper.BeginTransaction uses it for the
        /// transaction-based Select, Insert, Update and Delete helpers, which run apart from the
        /// raw _cmd path.
        /// </summary>
        private Connection _connection;
        /// <summary>
        /// Database name, used here only as the argument of the wrong-version exceptions.
        /// </summary>
        private string _dbName;
        /// <summary>
        /// The dbconfig.lastupdate value this instance last read or wrote, as a UTC file time.
        /// UpTimer_Tick raises change events only when the stored value is greater than this.
        /// </summary>
        private double _lastUpdate;
        /// <summary>
        /// Set by Connect when the permission check reports Read. GetLastUpdate, SetLastUpdate,
        /// Lock, Unlock, UpTimer_Tick and IsReadOnly then skip their writes.
        /// </summary>
        private bool _readOnly;
        /// <summary>
        /// Schema descriptor that supplies the table and column names for the query builders. The
        /// default is TableList.HpdSql; because the property is virtual, a derived class can supply
        /// another descriptor.
        /// </summary>
        protected virtual Hpd Hpd
        {
            get
            {
                return TableList.HpdSql;
            }
        }
        /// <summary>
        /// Owning provider. HighLevelUpgrade loads parts with its GetPart and saves them with its
        /// UpdatePart.
        /// </summary>
        private SqlServerLibraryProvider _parent;
        private const string SELECTPROP = "SELECT name, proptype,unitclass FROM property ";
        #region Properties
        /// <summary>
        /// Cache of property definitions keyed by property.id. Prop_ReadAllProps rebuilds it and
        /// Prop_RegisterProperty extends it. Val_ReadValuesByCMD and SelectParts resolve
        /// propval.id_prop through it.
        /// </summary>
        private Dictionary<int, PropDef> _PropertiesI = new Dictionary<int, PropDef>();
        /// <summary>
        /// Name-to-id half of the manufacturer cache. _companiesI is the id-to-name half.
        /// Com_LoadCompanies fills both, and Com_AddCompany keeps both in step.
        /// </summary>
        private Dictionary<string, int> _companiesS = new Dictionary<string, int>();
        private Dictionary<int, string> _companiesI = new Dictionary<int, string>();
        #endregion

        #region Lock object
        /// <summary>
        /// WinForms timer, so its ticks run on the UI thread. Lock starts it and Unlock stops it.
        /// Each tick writes the heartbeat and polls for changes by other clients.
        /// </summary>
        private Timer _upTimer;
        /// <summary>
        /// True while this instance owns the ALOCK table.
        /// </summary>
        private bool _lockActive;
        /// <summary>
        /// Heartbeat id that Lock last read from a foreign ALOCK. A lock attempt fails only when
        /// the id has changed since the previous attempt. Example: the first attempt reads 5,
        /// stores it and fails. If the holder has stopped ticking, the next attempt reads 5 again
        /// and takes the lock over.
        /// </summary>
        private int _lockLastIDfromDB = -1;
        /// <summary>
        /// Heartbeat counter written into ALOCK on every timer tick. It restarts from 0 when the
        /// lock is taken.
        /// </summary>
        private int _lockCurrentID;
        /// <summary>
        /// Same role as _lockLastIDfromDB but used by IsReadOnly. Keeping it separate stops a
        /// read-only check from consuming the value Lock compares against.
        /// </summary>
        private int _lockLastIDfromDBQuery = -1;
        /// <summary>
        /// Environment.TickCount of the last Lock attempt, used to throttle repeated attempts.
        /// </summary>
        private int _lockLastTick;
        /// <summary>
        /// Environment.TickCount of the last real IsReadOnly database check, used to cache its
        /// answer.
        /// </summary>
        private int _lockLastTickQuery;
        /// <summary>
        /// Milliseconds for the timer interval and for both throttling windows.
        /// </summary>
        private const int _lockTimerInetrval = 2350;
        #endregion
        #endregion
        /// <summary>
        /// The timer is created here but stays disabled until Lock runs. The ThreadException
        /// subscription ties lock release to unhandled UI-thread exceptions.
        /// </summary>
        public SqlServerInternal(SqlServerLibraryProvider parent)
        {
            _parent = parent;
            Application.ThreadException += Application_ThreadException;
            _upTimer = new System.Windows.Forms.Timer();
            _upTimer.Interval = _lockTimerInetrval;
            _upTimer.Tick += UpTimer_Tick;
        }

        /// <summary>
        /// Drops ALOCK when an unhandled UI-thread exception occurs, so a table held by this
        /// instance is not left blocking other clients.
        /// </summary>
        private void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            Unlock();
        }
        /// <summary>
        /// Order matters here. Disconnect releases any lock and the old connection first. The
        /// permission check runs before any schema work, and None aborts with an exception.
        /// TestTables may create or upgrade tables, so it must finish before the property and
        /// company caches are read from them. The returned value is the permission level that was
        /// found.
        /// </summary>
        public SqlCommon.SqlHelpers.SqlPermission Connect(string cnstr, string dbName, Connection connection)
        {
            _connection = connection;
            _dbName = dbName;
            Disconnect();
            // open connection
            _con = new SqlConnection(cnstr);
            _con2 = new SqlConnection(cnstr);
            // Both connections use the same connection string and open before any query. The
            // second one is needed for the cache loads done inside reader loops.
            _con.Open();
            _cmd = new SqlCommand();
            _cmd.Connection = _con;

            _con2.Open();
            _cmd2 = new SqlCommand();
            _cmd2.Connection = _con2;

            SqlCommon.SqlHelpers.SqlPermission result;

            using (IDbTransaction transaction = _con.BeginTransaction(IsolationLevel.Serializable))
            {
                // Hpd.Tables() supplies the list of table names whose permissions are checked.
                result = SqlHelper.CheckPermissions(transaction, Hpd.Tables());
                if (result == SqlCommon.SqlHelpers.SqlPermission.None)
                    throw new LibraryProviderPermissionException();
                // Read-only mode suppresses every write path below, including table creation and
                // the lock.
                _readOnly = result == SqlCommon.SqlHelpers.SqlPermission.Read;
                transaction.Commit();
            }

            // May show dialogs and throw the wrong-version, greater-version or read-only
            // exceptions. Connect then fails with both connections already open.
            TestTables();
            Prop_ReadAllProps();
            Com_LoadCompanies();
            // Baseline for change polling, so the first timer tick only reports changes made after
            // this connect.
            _lastUpdate = GetLastUpdate();
            return result;
        }

        /// <summary>
        /// True only when _con is open or connecting and a live read of dbconfig.version succeeds.
        /// TryGetFirstRec closes any open _idr first, and a failing query yields false instead of
        /// an exception.
        /// </summary>
        internal bool IsConnected()
        {
            int x;
            return _con != null && _con.State != ConnectionState.Closed &&
                   _con.State != ConnectionState.Broken && TryGetFirstRec("SELECT version FROM dbconfig", out x);
        }

        #region Create new tables when connecting to empty db
        /// <summary>
        /// Runs when dbconfig cannot be read. A non-empty database is refused if its Cpm option
        /// table marks it as the other data set; otherwise the user must confirm creating tables
        /// next to the existing ones. All creation runs in one serializable transaction, so an
        /// exception before Commit rolls back the new tables.
        /// </summary>
        private void CreateTablesFromTest()
        {
            using (IDbTransaction transaction = _con.BeginTransaction(IsolationLevel.Serializable))
            {
                int? itemCount =
                    new Select(SqlFunction.Count())
                            {From = "INFORMATION_SCHEMA.TABLES"}
                            .GetFirstRecord<int>(transaction);

                // A null count from GetFirstRecord also differs from 0, so a failed count takes
                // the same checking path as a non-empty database.
                if (itemCount != 0)
                {
                    bool isCpmDb = false;
                    if (SqlHelper.TableExists(transaction, TableList.Cpm.Option.TableName))
                    {
                        // A SqlException while reading the option table is swallowed, and the
                        // database is then treated as not being a Cpm database.
                        try
                        {
                            isCpmDb = new Select
                                      { From = TableList.Cpm.Option.TableName, Where = TableList.Cpm.Option.Name == TableList.Cpm.OptionsNames.Type & TableList.Cpm.Option.Value == "QUADATO.PartsManagement" }
                                              .GetRecords(transaction).IsNotNullOrEmpty();
                        }
                        catch (SqlException)
                        {
                        }
                    }
                    if (isCpmDb)
                    {
                        FlexMessageBox.Error("Core", "db_master_data_instead_empty");
                        throw new Exception("The database contains CPM data. It is not possible to create library by SQL provider here.");
                    }

                    // Any answer other than Yes aborts with an exception, leaving the database
                    // untouched.
                    DialogResult dr = FlexMessageBox.Warning(FlexMessageBox.Buttons.YesNo, "Core",
                                                             "db_contains_tables");

                    if (dr != DialogResult.Yes)
                        throw new Exception("Database is not empty. Tables were not created.");
                }

                Hpd.CreateHpdTables(transaction);

                // Seeds the single dbconfig row with the current version and lastupdate 0, so the
                // next version read finds a value.
                new Insert(Hpd.DbConfig.TableName, new SqlData
                {
                    {Hpd.DbConfig.Version, CurrentDBVersion},
                    {Hpd.DbConfig.LastUpdate, 0}
                }).Execute(transaction);

                transaction.Commit();
            }
        }
        #endregion

        #region Test Version
        /// <summary>
        /// Decides which upgrades the stored data needs. A missing version means the tables are
        /// created and treated as current. Below 4001 or above CurrentDBVersion, opening is
        /// refused; any other mismatch adds LowLevel. HighLevel is added for versions below 6005,
        /// or when a part row has props or data versions below the thresholds. Example: stored 9015
        /// sets LowLevel, then the part rows are checked.
        /// </summary>
        private void TestTables()
        {
            int ver;
            // False when the query throws, for instance when dbconfig does not exist, or when it
            // returns no row.
            if (!GetFirstRec("SELECT version FROM dbconfig", out ver))
            {
                CreateTablesFromTest();
                ver = CurrentDBVersion;
            }

            UpgradeType upgradeType = 0;

            if (ver != CurrentDBVersion)
            {
                if (ver < 4001)
                {
                    // The message box is skipped when ApplicationInfo.ApplicationName is "Api";
                    // the exception is thrown either way.
                    if (ApplicationInfo.ApplicationName != "Api")
                    {
                        FlexMessageBox.Error("Library", "library_open_min_version_fail", ver.ToString());
                    }
                    throw new LibraryProviderWrongVersionException(_dbName);
                }
                if (ver > CurrentDBVersion)
                {
                    throw new LibraryProviderGreaterVersionException(ver.ToString());
                }

                // Any accepted version other than the current one gets the schema steps of
                // LowLevelUpgrade.
                upgradeType = upgradeType | UpgradeType.LowLevel;
            }

            if (ver < 6005)
            {
                upgradeType = upgradeType | UpgradeType.HighLevel;
            }
            else
            {
                using (var transaction = SqlHelper.BeginTransaction(_connection, IsolationLevel.Serializable))
                {
                    // v5006 -> v6002 -> v6003 -> v6004: data 9003+ - invalid rules, 9006 - revprev removal
                    var @select = new Select()
                                      {From = Hpd.Part.TableName, Top = 1};
                    // Parts with PropsVersion above 9003 or DataVersion above 9006 carry data
                    // newer than this code handles, so opening is refused. The read transaction is
                    // committed before the message and the throw.
                    var @where = (SqlExpr) (SqlExpr.Greater(Hpd.Part.PropsVersion, new SqlExprValue(9003)) |
                                            SqlExpr.Greater(Hpd.Part.DataVersion, new SqlExprValue(9006)));
                    @select.Where = @where;
                    if (!@select.GetRows(transaction).IsNullOrEmpty())
                    {
                        transaction.Commit();
                        FlexMessageBox.Error("Library", "Libopen-ov", ver.ToString());
                        throw new LibraryProviderWrongVersionException(_dbName);
                    }
                    // The same query is reused with the reverse test: any part below either
                    // threshold still needs the per-part data upgrade.
                    @where = (SqlExpr) (SqlExpr.Lesser(Hpd.Part.PropsVersion, new SqlExprValue(9003)) |
                                        SqlExpr.Lesser(Hpd.Part.DataVersion, new SqlExprValue(9006)));
                    @select.Where = @where;

                    var sel = @select.GetRows(transaction);

                    if (!sel.IsNullOrEmpty())
                    {
                        upgradeType = upgradeType | UpgradeType.HighLevel;
                    }

                    if (!sel.IsNullOrEmpty())
                    {
                        upgradeType = upgradeType | UpgradeType.HighLevel;
                    }

                    transaction.Commit();
                }
            }

            // Before the upgrade dialog, two application names and read-only access cause the open
            // to fail instead. UpgradeLibraryForm receives UpgradeVersion as its work callback.
            // Cancelling the dialog aborts opening with the wrong-version exception.
            if (upgradeType.TestFlag(UpgradeType.LowLevel | UpgradeType.HighLevel))
            {
                if (ApplicationInfo.ApplicationName == "HStudio" || ApplicationInfo.ApplicationName == "Api")
                {
                    throw new LibraryProviderWrongVersionException(_dbName);
                }
                // IsReadOnly also reports true while another client's ALOCK heartbeat is
                // advancing, so an upgrade is not started under someone else's lock.
                if (IsReadOnly())
                    throw new LibraryProviderReadOnlyException();

                _upgradForm = new UpgradeLibraryForm(UpgradeVersion, upgradeType, _connection);
                var r = _upgradForm.ShowDialog();
                if (r == DialogResult.Cancel)
                {
                    throw new LibraryProviderWrongVersionException(_dbName);
                }
            }
        }

        #endregion

        #region Properties
        /// <summary>
        /// Rebuilds _PropertiesI through the second reader. It can therefore run from inside
        /// Val_ReadValuesByCMD while _idr is still iterating. FillProp reads columns 0–2, and
        /// column 3 is the id key. If the query fails, the cache stays empty.
        /// </summary>
        private void Prop_ReadAllProps()
        {
            _PropertiesI.Clear();
            if (!FillReader2("SELECT name, proptype,unitclass, id FROM property "))
                return;
            // read all properties
            while (_idr2.Read())
            {
                var pd = new PropDef();
                FillProp(pd, _idr2);
                _PropertiesI.Add(_idr2.GetInt32(3), pd);
            }
            CloseReader2();
        }

        #endregion
        #region Connection/Library

        /// <summary>
        /// Unlock runs first because dropping ALOCK needs _cmd and the open connection that are
        /// disposed right after it.
        /// </summary>
        public void Disconnect()
        {
            Unlock();

            if (_con != null)
            {
                _con.Dispose(); // disconnect    
                _con = null;

            }
            if (_cmd != null)
            {
                _cmd.Dispose(); // disconnect    
                _cmd = null;
            }
        }

        /// <summary>
        /// Returns dbconfig.lastupdate when it can be read. Otherwise the column is assumed missing
        /// and added unless read-only, and 0 is returned. A -2 from the ALTER means it threw, which
        /// is reported as a connection exception.
        /// </summary>
        public double GetLastUpdate()
        {
            double ret;
            if (GetFirstRec("select lastupdate from dbconfig", out ret))
            {
                return ret;
            }
            else
            {
                if (!_readOnly && ExecQuery("alter table dbconfig add lastupdate float") == -2)
                    throw new LibraryProviderConnectionException(string.Empty);
                return 0;
            }
        }

        public void SetLastUpdate()
        {
            // Stored locally before the read-only check and before the write. The value written
            // then equals _lastUpdate, so this instance's own timer does not report its own
            // change; other clients see a larger value on their next tick.
            _lastUpdate = DateTime.Now.ToFileTimeUtc(); // all close invocate new update
            if (_readOnly)
                return;
            // -2 means the UPDATE threw. The column is then added and the update retried once,
            // with the result of the retry ignored.
            if (ExecQuery("UPDATE dbconfig SET lastupdate={0}", Utils.Real2Str(_lastUpdate)) == -2)
            {
                // maybe not created column for lastupdate
                ExecQuery("alter table dbconfig add lastupdate float");
                ExecQuery("UPDATE dbconfig SET lastupdate={0}", Utils.Real2Str(_lastUpdate));
            }
        }

        // flexpart ID, server id
        internal int Part_RegisterPart(GenericPart P, int id_cat, out bool needregister, int ProposedID)
        {
            // A row with the same guid and exact version already exists. The part is marked
            // registered, its database id goes into iTag, and needregister is false.
            int id = Part_GetPartID(P.ID, P.Version);
            if (id >= 0)
            {
                P.Registered = true;
                P.iTag = id;
                needregister = false;
                return id;
            }

            string cmd;
            // A positive ProposedID is written into the identity column, which needs
            // IDENTITY_INSERT for the session. The setting is switched off again after the insert,
            // whatever its outcome.
            if (ProposedID > 0)
            {
                ExecQuery("set identity_insert part on");
                cmd =
                    "INSERT INTO part (id, uname, version, category, family, bom, props_version, data_version, variant, valid) VALUES ( {0}, '{1}', {2}, {3},  N'{4}', {5}, {6}, {7}, '{8}', {9})";
                cmd = string.Format(cmd, ProposedID, ResS(P.ID), P.Version, id_cat, ResS(P.Family), (P.Bom ? 1 : 0),
                                    P.PropsVersion, P.DataVersion, ResS(P.Variant), (int)P.ValidationState);
            }
            else
            {
                cmd =
                    "INSERT INTO part (uname, version, category, family, bom, props_version, data_version, variant, valid) VALUES ( '{0}', {1}, {2},  N'{3}', {4}, {5}, {6}, '{7}', {8})";
                cmd = string.Format(cmd, ResS(P.ID), P.Version, id_cat, ResS(P.Family), (P.Bom ? 1 : 0), P.PropsVersion,
                                    P.DataVersion, ResS(P.Variant), (int)P.ValidationState);
            }

            int rc = ExecQuery(cmd);

            if (ProposedID > 0)
                ExecQuery("set identity_insert part off");

            // A failed or zero-row insert is only logged. The id is looked up again, so -1 can
            // come back with needregister still true.
            if (rc <= 0)
                Log.Warn("dbProvider.RegisterPart: Part {0} not registered", P.Name);

            id = Part_GetPartID(P.ID, P.Version);
            if (id >= 0)
            {
                P.Registered = true;
                P.iTag = id;
            }

            // True whenever an insert was attempted, even if it failed.
            needregister = true;
            return id;
        }

        /// <summary>
        /// Database id of the part row with this uname. The version must match exactly or, with
        /// ignoreRevision, lie in the inclusive range that PartVersion.GetRevisionsRange gives for
        /// it. If several rows fall in that range, the first row the server returns wins. -1 when
        /// nothing matches or the query fails.
        /// </summary>
        internal int Part_GetPartID(string uname, int version, bool ignoreRevision = false)
        {
            string cmd;
            if (ignoreRevision)
            {
                var (minVredVersion, maxVredVersion) =
                    QUADATO.Harness.Core.Common.PartVersion.FromInt(version).GetRevisionsRange();
                
                cmd = "SELECT id FROM part WHERE uname='" + ResS(uname) + "' AND version>=" +
                      minVredVersion + " AND version<=" + maxVredVersion;
            }
            else
            {
                 cmd = "SELECT id FROM part WHERE uname='" + ResS(uname) + "' AND version=" +
                      version;
            }

            int retval;
            return TryGetFirstRec(cmd, out retval) ? retval : -1;
        }

        /// <summary>
        /// Loads the row with its category, reads the main part name before the partname rows are
        /// deleted, and removes the part with both data and inbound links cleared when clearall is
        /// set.
        /// </summary>
        internal void Part_RemovePart(string uname, int version, bool clearall)
        {
            var part = Part_GetPart(uname,version);
            var main = Com_GetMainPartName(part.iTag); 
            Part_RemovePart(part.iTag,main,part.Variant,part.Version,clearall,clearall);
        }

        /// <summary>
        /// Deletes the part row and its values, outgoing links, names and tags, and optionally its
        /// binary data. Inbound links name their child by partname, variant and version rather than
        /// id, so clearLinks deletes them by name over the whole revision range. ExecQuery swallows
        /// errors, so one failed delete does not stop the rest.
        /// </summary>
        internal void Part_RemovePart(int id, string partname, string variant, int version, bool clearData, bool clearLinks)
        {
            // remove all part information
            ExecQuery("DELETE FROM part WHERE id=" + id);
            ExecQuery("DELETE FROM propval WHERE id_part=" + id);
            ExecQuery("DELETE FROM link WHERE id_parent={0}", id);
            ExecQuery("DELETE FROM partname WHERE id_part={0}", id);
            // Parameterised command run directly on _con instead of through _cmd.
            using (var tagCmd = new SqlCommand("DELETE FROM parttag WHERE id_part=@id", _con)) { tagCmd.Parameters.Add("id", SqlDbType.Int).Value = id; tagCmd.ExecuteNonQuery(); }
            if (clearData)
            {
                ExecQuery("DELETE FROM data WHERE id_part={0}", id);
            }
            if (clearLinks)
            {
                var (olddwgversion, lastdwgversion) =
                    QUADATO.Harness.Core.Common.PartVersion.FromInt(version).GetRevisionsRange();
                ExecQuery("DELETE FROM link WHERE partname='{0}' AND variant='{1}' AND version>={2} AND version<={3}", ResS(partname), ResS(variant), olddwgversion, lastdwgversion);
            }
        }

        /// <summary>
        /// The reader path does not fill Category, so the given Category object is set on each
        /// loaded part before it is copied into pa. Parts also go into idp under their database id.
        /// Nothing is loaded for id_cat of zero or below.
        /// </summary>
        internal void Part_GetPartsByCat(Category c, int id_cat, Dictionary<int, GenericPart> idp, GenericPartDict pa)
        {
            if (id_cat <= 0)
            {
                return;
            }
            GenericPartDict sp = new GenericPartDict(); //subparts
            Part_GetPartsBycmd(
                "SELECT uname, version, category, family, bom, id, props_version, data_version, valid, variant FROM part WHERE category =" +
                id_cat, idp, sp);
            foreach (GenericPart p in sp.Values)
            {
                p.Category = c;
                pa.Add(p);
            }
            sp.Clear();
        }

        /// <summary>
        /// All versions of one guid, newest first, joined with their category. This path uses the
        /// transaction-based Select and the row overload of FillPart, which also fills Category.
        /// Rows that fail to convert are reported through RedPillMod.Fail and skipped.
        /// </summary>
        internal void Part_GetParts(string guid, Dictionary<int, GenericPart> idp, GenericPartList pa)
        {
            List<SqlData> parts;
            using (var trans = SqlHelper.BeginTransaction(_connection, IsolationLevel.Serializable))
            {
                var cmd = new Select
                              {
                                  Columns = new object[] { Hpd.Part.AllColumns, Hpd.Category.AllColumns },
                                  From = Hpd.Part.TableName,
                                  Join = new Join(Hpd.Category.TableName, Hpd.Part.Category, Hpd.Category.Id),
                                  Where = Hpd.Part.Guid == ResS(guid),
                                  OrderBy = new OrderBy(Hpd.Part.Version, OrderByType.Descending)
                              };

                parts = cmd.GetRows(trans);
                trans.Commit();
            }
            if (parts.IsNullOrEmpty())
            {
                return;
            }

            foreach (var part in parts)
            {
                var p = new GenericPart();
                try
                {
                    FillPart(p, part);
                }
                catch
                {
                    RedPillMod.Fail("dev.owner", "FillPart failed. Looks like database has wrong or missing data", false);
                    continue;
                }
                pa.Add(p);
                idp.Add(p.iTag, p);
            }
        }

        /// <summary>
        /// cmd must select the part columns by the names FillPart reads, as in SelectPartWhere.
        /// Each part is added to pa and to idp under its database id. idp.Add throws if an id is
        /// already present. Category is left unset. A failed query adds nothing.
        /// </summary>
        internal void Part_GetPartsBycmd(string cmd, Dictionary<int, GenericPart> idp, IAddable<GenericPart> pa)
        {
            if (!FillReader(cmd))
                return;
            while (_idr.Read())
            {
                GenericPart p = new GenericPart();

                FillPart(p);
                pa.Add(p);
                idp.Add(p.iTag, p);
            }
            CloseReader();
        }

        internal GenericPart Part_GetPart(string uname, int version)
        {
            // Exact uname and version. The category is loaded as well.
            return GetPart(SelectPartWhere + " uname='" + ResS(uname) + "' AND version=" + version, true);
        }
        internal GenericPart Part_GetPartLOHI(string uname, int loversion, int maxversion)
        {
            // First row with the uname and a version in the inclusive range loversion..maxversion.
            // The category is loaded as well.
            return GetPart(SelectPartWhere + " uname='" + ResS(uname) + "' " + String.Format("AND (version>={0} AND version<={1})", loversion, maxversion),
                true);
        }
        private const string SelectPartWhere = "SELECT uname, version, category, family, bom, id, props_version, data_version, valid, variant FROM part WHERE";
        /// <summary>
        /// Returns null when no row matches. A failed query throws
        /// LibraryProviderConnectionException, and the reader is closed in every case.
        /// </summary>
        private GenericPart GetPart(string cmd, bool fillcat)
        {
            GenericPart p = new GenericPart();
            try
            {
                if (!FillReader(cmd))
                    throw new LibraryProviderConnectionException(string.Empty);
                if (_idr.Read())
                    FillPart(p);
                else
                    return null;

                if (fillcat)
                {
                    // The category id is read while the row is still current. Cat_GetCat runs
                    // another FillReader, which closes _idr.
                    int catid = (int)_idr[Hpd.Part.Category.Column];
                    p.Category = Cat_GetCat(catid);
                }
            }
            finally
            {
                CloseReader();
            }
            return p;
        }

        /// <summary>
        /// Maps a joined part and category row onto the part. The direct casts throw on NULL or on
        /// a different column type; Part_GetParts catches that. bom is stored as a short where 1
        /// means true. A NULL variant marks a non-variant part; otherwise the group id is composed
        /// from the variant.
        /// </summary>
        private void FillPart(GenericPart part, SqlData row)
        {
            part.ID = (string)row[Hpd.Part.Guid];
            part.Version = (int)row[Hpd.Part.Version];
            part.iTag = (int)row[Hpd.Part.Id];
            part.Category = new Category((string)row[Hpd.Category.Path], (CategoryType)row[Hpd.Category.Type]);
            part.Family = row[Hpd.Part.Family].ToString();
            part.Bom = (short)row[Hpd.Part.Bom] == 1;
            part.PropsVersion = (int)row[Hpd.Part.PropsVersion];
            part.DataVersion = (int)row[Hpd.Part.DataVersion];
            part.ValidationState = ((bool)row[Hpd.Part.Valid]) ? PartValidationState.Valid : PartValidationState.Invalid;
            if (!(row[Hpd.Part.Variant] is DBNull))
            {
                string variant = (string)row[Hpd.Part.Variant];
                part.Variant = variant;
                part.IsVariant = true;
                part.GroupId = part.ComposeGroupId();
            }
            else
            {
                part.IsVariant = false;
            }
        }

        /// <summary>
        /// Same mapping as the row overload, read by column name from the current _idr row, but
        /// without Category. The caller must have positioned the reader with Read.
        /// </summary>
        [Obsolete("Use FillPart(GenericPart part, SqlData row) instead.")]
        private void FillPart(GenericPart part)
        {
            part.ID = (string)_idr[Hpd.Part.Guid.Column];
            part.Version = (int)_idr[Hpd.Part.Version.Column];
            part.iTag = (int)_idr[Hpd.Part.Id.Column];
            part.Family = _idr[Hpd.Part.Family.Column].ToString();
            part.Bom = (short)_idr[Hpd.Part.Bom.Column] == 1;
            part.PropsVersion = (int)_idr[Hpd.Part.PropsVersion.Column];
            part.DataVersion = (int)_idr[Hpd.Part.DataVersion.Column];
            part.ValidationState = ((bool)_idr[Hpd.Part.Valid.Column]) ? PartValidationState.Valid : PartValidationState.Invalid;
            if (!(_idr[Hpd.Part.Variant.Column] is DBNull))
            {
                string variant = (string)_idr[Hpd.Part.Variant.Column];
                part.Variant = variant;
                part.IsVariant = true;
                part.GroupId = part.ComposeGroupId();
            }
            else
            {
                part.IsVariant = false;
            }
        }

        /// <summary>
        /// Changes only part.version of the matching row and does nothing when the part is missing.
        /// A stored VERSION property is not touched; Val_ReadValuesByCMD replaces it on read when
        /// it disagrees with part.version.
        /// </summary>
        internal void UpdatePartVer(string guid, int version, int newver)
        {
            int id = Part_GetPartID(guid, version);
            if (id == -1)
                return;
            ExecQuery("UPDATE part SET version = {0} WHERE id={1}", newver, id);
        }

        #endregion

        #region category
        /// <summary>
        /// Keeps one category row per path. Example: two rows for the path are both deleted, the
        /// lookup fails and a fresh row is inserted. One row with the same type returns its id. One
        /// row with another type is deleted and replaced. Returns the new id, or -1 if the insert
        /// failed.
        /// </summary>
        internal int Cat_RegisterCategory(Category C)
        {
            string st = C.Path;

            List<Category> catList = Cat_GetCats(st);

            string deleteCommand = string.Format("DELETE FROM category WHERE path = N'{0}'", ResS(st));

            if (catList != null && catList.Count > 1)
            {
                ExecQuery(deleteCommand);
            }

            // For the Document type, Cat_GetCatID ignores the path, so any existing Document
            // category is reused.
            int id = Cat_GetCatID(st, (int)C.Type);
            if (id > 0)
            {
                return id;
            }

            ExecQuery(deleteCommand);

            string cmd = string.Format("INSERT INTO category (path, type)  VALUES (N'{0}', {1})",
                                       ResS(st),
                                       (int)C.Type);
            ExecQuery(cmd);
            return Cat_GetCatID(st, (int)C.Type);
        }

        /// <summary>
        /// Fills the given CategoryList with all Categories found in the library.
        /// </summary>
        /// <param name="ca">CategoryList to fill in.</param>
        /// <returns>True if there were any categories for given CategoryType. Does not return false if there are no categories!</returns>
        internal bool Cat_GetAllCats(CategoryList ca)
        {
            return (Cat_FillCatArray("SELECT path, type FROM category ORDER BY path", ca));
        }

        /// <summary>
        /// Fills the given CategoryList with all Categories that have one of the given Type values.
        /// </summary>
        /// <param name="types">
        /// CategoryTypes of categories to fill in.</param>
        /// <param name="ca">CategoryList to fill in.</param>
        /// <returns>True if there were any categories for given CategoryType. Does not return false if there are no categories!</returns>
        /// <remarks>
        /// <para>SQL command used: <c>"SELECT path, type FROM category WHERE type in (...)"</c></para>
        /// </remarks>
        internal bool Cat_GetCatsByTypes(CategoryType[] types, CategoryList ca)
        {
            // Types are joined as their integer values, e.g. "1,3". An empty array gives "in ()",
            // which the server rejects, so the method returns false.
            var allTypes = string.Join(",", types.Select(typ => (int)typ));

            var cmd = "SELECT path, type FROM category WHERE type in (" + allTypes + ")";
            return Cat_FillCatArray(cmd, ca);
        }

        /// <summary>
        /// Appends to ca without clearing it. False only for a null list or a failed query.
        /// </summary>
        internal bool Cat_FillCatArray(string cmd, CategoryList ca)
        {
            if (ca == null)
                return false;
            if (!FillReader(cmd))
                return false;
            while (_idr.Read())
            {
                Category newCategory = new Category();
                FillCat(newCategory, _idr);
                ca.Add(newCategory);
            }
            CloseReader();
            return true;
        }

        /// <summary>
        /// Document categories are looked up by type alone, and the name is ignored. Other types
        /// match on path and type. -1 when nothing is found.
        /// </summary>
        internal int Cat_GetCatID(string name, int type)
        {
            int retval;
            if (type == (int)CategoryType.Document)
            {
                if (GetFirstRec("SELECT id FROM category WHERE type=" + type, out retval))
                    return retval;
            }
            else if (GetFirstRec("SELECT id FROM category WHERE path=N'" + ResS(name) + "' AND type=" + type, out retval))
                return retval;
            return -1;
        }

        /// <summary>
        /// First category with this path, whatever its type, or -1.
        /// </summary>
        internal int Cat_GetCatID(string name)
        {
            int retval;
            if (GetFirstRec("SELECT id FROM category WHERE path=N'" + ResS(name) + "'", out retval))
                return retval;
            return -1;
        }

        /// <summary>
        /// Null when no row matches or the query fails.
        /// </summary>
        internal Category Cat_GetCat(int ID)
        {
            return GetCat("SELECT path, type FROM category WHERE id=" + ID);
        }

        internal Category Cat_GetCat(string path)
        {
            return GetCat("SELECT path, type FROM category WHERE path=N'" + ResS(path) + "'");
        }

        /// <summary>
        /// Every row for the path. Cat_RegisterCategory uses the count to spot duplicate paths. A
        /// failed query gives an empty list.
        /// </summary>
        internal List<Category> Cat_GetCats(string path)
        {
            return GetCats("SELECT path, type FROM category WHERE path=N'" + ResS(path) + "'");
        }


        /// <summary>
        /// Returns null for a failed query or no row, and closes the reader on both success and
        /// no-row.
        /// </summary>
        private Category GetCat(string cmd)
        {
            Category c = new Category();
            if (!FillReader(cmd))
                return null;
            if (_idr.Read())
            {
                FillCat(c, _idr);
            }
            else
            {
                CloseReader();
                return null;
            }

            CloseReader();
            return c;
        }

        private List<Category> GetCats(string cmd)
        {
            List<Category> catList = new List<Category>();
            if (!FillReader(cmd))
                return new List<Category>();
            while (_idr.Read())
            {
                Category c = new Category();
                FillCat(c, _idr);
                catList.Add(c);
            }

            CloseReader();
            return catList;
        }
        /// <summary>
        /// Expects path at ordinal 0 and the integer type at ordinal 1.
        /// </summary>
        private void FillCat(Category c, SqlDataReader r)
        {
            c.Path = r.GetString(0);
            c.Type = (CategoryType)r.GetInt32(1);
        }

        /// <summary>
        /// Renames only rows whose path equals oldname exactly.
        /// </summary>
        public void UpdateCat(string oldname, string newname)
        {
            ExecQuery("update category set path=N'{0}' WHERE path=N'{1}'", ResS(newname), ResS(oldname));
        }
        #endregion

        #region Properties
        /// <summary>
        /// A property is identified by name, type and unit class together. An existing id is
        /// returned without touching the cache. Otherwise the row is inserted, looked up again and
        /// cached under its new id. -1 when the insert or the lookup fails.
        /// </summary>
        internal int Prop_RegisterProperty(PropDef P)
        {
            string p_Name = ResS(P.Name);

            int id_prop = Prop_GetPropertyID(P);
            if (id_prop > 0)
                return id_prop;

            string cmd =
                "INSERT INTO property ( name, proptype, unitclass) VALUES (N'{0}', {1}, {2})";
            cmd = string.Format(cmd, p_Name, (int)P.Type, (int)P.Unit_Class);
            ExecQuery(cmd);

            id_prop = Prop_GetPropertyID(P);
            if (id_prop > 0)
            {
                _PropertiesI[id_prop] = P;
            }
            return id_prop;
        }

        /// <summary>
        /// Definitions without ids. CorrectPropertyDefinitions matches them to system definitions
        /// by name.
        /// </summary>
        internal List<PropDef> GetAllProperties(IDbTransaction transaction)
        {
            return new Select(Hpd.Property.Name, Hpd.Property.PropType, Hpd.Property.UnitClass)
                       {
                           From = Hpd.Property.TableName
                       }.GetRecords(transaction)
                        .Select(r => new PropDef((QUADATO.Harness.Common.UNIT_CLASS)(int)r[Hpd.Property.UnitClass], (string)r[Hpd.Property.Name], (PROP_TYPE)(int)r[Hpd.Property.PropType])).ToList();

        }
        /// <summary>
        /// Same definitions, keyed by property.id.
        /// </summary>
        internal Dictionary<int, PropDef> GetAllPropertiesDict(IDbTransaction transaction)
        {
            return new Select(Hpd.Property.Id, Hpd.Property.Name, Hpd.Property.PropType, Hpd.Property.UnitClass)
            {
                From = Hpd.Property.TableName
            }.GetRecords(transaction)
             .Select(p => new Tuple<int, PropDef>((int)p[Hpd.Property.Id], new PropDef((QUADATO.Harness.Common.UNIT_CLASS)(int)p[Hpd.Property.UnitClass], (string)p[Hpd.Property.Name], (PROP_TYPE)(int)p[Hpd.Property.PropType]))).ToDictionary();
        }
        /// <summary>
        /// Ids of every property that has at least one stored value, without repeats.
        /// </summary>
        internal List<int> GetAllUsedPropertiesIds(IDbTransaction transaction)
        {
            return new Select(Hpd.Propval.IdProp)
                       {
                           From = Hpd.Propval.TableName
                       }
                    .GetRecords(transaction)
                    .Select(r => (int)r[Hpd.Propval.IdProp]).Distinct()
                    .ToList();
        }

        /// <summary>
        /// Exact match on escaped name, type and unit class, or -1.
        /// </summary>
        internal int Prop_GetPropertyID(PropDef p)
        {
            int val;
            if (TryGetFirstRec(
                "SELECT id FROM property WHERE name=N'" + ResS(p.Name) + "' AND proptype=" + ((int)p.Type) +
                " AND unitclass=" + ((int)p.Unit_Class), out val))
                return val;
            else
                return -1;
        }

        /// <summary>
        /// The parameter hides the _idr field, so values come from whichever reader is passed in
        /// (the second reader in Prop_ReadAllProps).
        /// </summary>
        private void FillProp(PropDef pd, SqlDataReader _idr)
        {
            pd.Name = _idr.GetString(0);
            pd.Type = (PROP_TYPE)_idr.GetInt32(1);
            pd.Unit_Class = (UNIT_CLASS)_idr.GetInt32(2);
        }
        #endregion
        #region Values
        /// <summary>
        /// Positional insert in propval column order: part, property, lower number, number, text,
        /// unit, format. Text longer than 255 characters after quote doubling is cut to 255. True
        /// only when exactly one row was inserted.
        /// </summary>
        internal bool Val_AddPartValue(int id_part, int id_prop, ValueHolder vh)
        {
            string cmd = "INSERT INTO propval VALUES ({0}, {1}, {2}, {3}, N'{4}', {5}, {6})";
            var sres = vh.StrVal.IsNullOrEmpty() ? "" : ResS(vh.StrVal);
            if (sres.Length > 255)
            {
                sres = sres.Substring(0, 255);
            }

            cmd = string.Format(cmd, id_part, id_prop, Utils.Real2Str(vh.NumVal_Lower),
                                Utils.Real2Str(vh.NumVal),
                                sres, vh.UNIT, (int)vh.ValFormat);
            return ExecQuery(cmd) == 1;
        }

        internal void Val_ReadValuesByID(GenericPart p, int ID)
        {
            // Wraps the one part in a dictionary so the shared reader loop can be reused.
            Val_ReadValuesByCMD("SELECT pv.* FROM propval pv, part p WHERE p.id=pv.id_part AND p.id=" + ID,
                                new Dictionary<int, GenericPart> {{ID, p}});
        }

        internal void Val_ReadValuesByUname(string uname, Dictionary<int, GenericPart> idp)
        {
            // All values of every part row with this uname. Only parts present in idp receive
            // them.
            Val_ReadValuesByCMD(
                "SELECT pv.* FROM propval pv, part p WHERE p.id=pv.id_part" + " AND p.uname='" + ResS(uname) + "'", idp);
        }

        internal void Val_ReadValuesByCAT(int id_cat, Dictionary<int, GenericPart> idp)
        {
            // All values of every part in the category. Only parts present in idp receive them.
            Val_ReadValuesByCMD(
                "SELECT pv.*  FROM propval pv, part p WHERE p.id=pv.id_part AND p.category=" + id_cat, idp);
        }

        /// <summary>
        /// cmd must return propval columns in table order, with part id at 0 and property id at 1.
        /// Rows for parts not in idp are skipped. An unknown property id forces a cache reload
        /// through the second connection, so _idr stays usable. Rows still unresolved are skipped.
        /// </summary>
        internal void Val_ReadValuesByCMD(string cmd, Dictionary<int, GenericPart> idp)
        {
            if (!FillReader(cmd))
                return;
            GenericPart p = null;
            Property pr = null;
            while (_idr.Read())
            {
                if (idp.ContainsKey(_idr.GetInt32(0)))
                {
                    p = idp[_idr.GetInt32(0)];
                    if (!_PropertiesI.ContainsKey(_idr.GetInt32(1)))
                    {
                        // force new properties reading
                        Prop_ReadAllProps();
                        if (!_PropertiesI.ContainsKey(_idr.GetInt32(1)))
                        {
                            continue; // fail!    
                        }
                    }
                    PropDef PD = _PropertiesI[_idr.GetInt32(1)];
                    pr = new Property(PD, GetValH());

                    // The VERSION property is rebuilt from part.Version when the stored number
                    // differs, so the property always matches the part row.
                    if (PD == FLEX_PROPERTY.VERSION && p.Version != (int)pr.ValueHolder.NumVal)
                        pr.ValueHolder = Utils.GetVersionVH(p.Version);
                    if (pr.IsEnumType)
                        pr.SetUpStrVal();
                    p.Properties.Add(pr);
                }
            }
            CloseReader();
        }

        /// <summary>
        /// Reads the current _idr row by position, in the order Val_AddPartValue writes it: 2 lower
        /// number, 3 number, 4 text, 5 unit, 6 format.
        /// </summary>
        private ValueHolder GetValH()
        {
            return new ValueHolder(_idr.GetDouble(3), _idr.GetDouble(2), _idr.GetString(4), _idr.GetInt32(5),
                                   _idr.GetInt32(6));
        }
        #endregion

        #region Company
        /// <summary>
        /// Reads id at column 0 and name at column 1 through the second reader, so it can run
        /// inside the partname reader loops. Indexer assignment means a repeated name keeps the
        /// last id read.
        /// </summary>
        private void Com_LoadCompanies()
        {
            _companiesI.Clear();
            _companiesS.Clear();
            if (!FillReader2("SELECT * FROM manufacturer"))
                return;
            while (_idr2.Read())
            {
                _companiesS[_idr2.GetString(1)] = _idr2.GetInt32(0);
                _companiesI[_idr2.GetInt32(0)] = _idr2.GetString(1);
            }
            CloseReader2();
        }

        /// <summary>
        /// The cache key is the escaped and trimmed name, and the new id is taken as max(id) after
        /// the insert. -1 when the insert does not report a row.
        /// </summary>
        internal int Com_AddCompany(string name)
        {
            name = ResS(name);
            if (ExecQuery(" INSERT INTO manufacturer(name) VALUES( N'{0}' )", name) > 0)
            {
                int id;
                GetFirstRec("SELECT max(id) FROM manufacturer", out id);
                _companiesS[name] = id;
                _companiesI[id] = name;
                return id;
            }
            return -1;
        }

        /// <summary>
        /// Tries the escaped form first, then the raw form. Example: after Com_AddCompany("A'B")
        /// the key is "A''B". After a reload the key is "A'B", as stored in the table. Looking up
        /// "A'B" matches in both cases.
        /// </summary>
        internal int Com_GetCompanyID(string name)
        {
            if (_companiesS.ContainsKey(ResS(name)))
            {
                return _companiesS[ResS(name)];
            }
            if (_companiesS.ContainsKey(name))
            {
                return _companiesS[name];
            }
            return -1;
        }

        /// <summary>
        /// Cache lookup only, with no reload. An unknown id returns the fixed marker string.
        /// </summary>
        internal string Com_GetCompanyName(int id)
        {
            if (_companiesI.ContainsKey(id))
            {
                return _companiesI[id];
            }
            return "@@@##";
        }
        #endregion

        #region PartNames
        /// <summary>
        /// main is stored as 1 or 0. Com_GetMainPartName and the "order by main desc" reads rely on
        /// it.
        /// </summary>
        internal void Com_AddCompPartName(int idcomp, int idpart, string partname, int type, bool main)
        {
            string cmd = "INSERT INTO partname (id_man, id_part, partname, type,main) " +
                         "VALUES ( {0}, {1}, N'{2}', {3},{4} )";
            ExecQuery(string.Format(cmd, idcomp, idpart, ResS(partname), type, main ? 1 : 0));
        }

        internal void Com_GetPartNamesByDocID(int idDoc, GenericPart P)
        {
            // Main names come first. The cache is reloaded once for an unknown manufacturer id,
            // and rows still unknown are skipped.
            if (!FillReader("SELECT id_man, partname, type FROM partname WHERE id_part=" + idDoc + " order by main desc"))
                return;
            while (_idr.Read())
            {
                var idcomp = _idr.GetInt32(0);
                if (!_companiesI.ContainsKey(idcomp))
                {
                    Com_LoadCompanies();
                    if (!_companiesI.ContainsKey(idcomp))
                    {
                        continue;
                    }
                }
                P.PartNames.Add(_idr.GetString(1), (PartnameType)_idr.GetInt32(2), _companiesI[idcomp]);
            }
            CloseReader();
        }

        internal void Com_GetPartnamesByCat(Dictionary<int, GenericPart> paid, int id_cat)
        {
            // Names of every part in the category. Only parts present in paid receive them.
            var cmd =
                "select pn.id_part, pn.id_man, pn.partname, pn.type FROM partname pn, part p WHERE pn.id_part=p.id " +
                "AND p.category =" + id_cat + " order by pn.main desc";
            Com_GetPartnamesByCMD(paid, cmd);
        }

        internal void com_GetPartnamesByUname(Dictionary<int, GenericPart> paid, string uname)
        {
            uname = ResS(uname);
            // Names of every part row with this uname.
            string cmd =
                "select pn.id_part, pn.id_man, pn.partname, pn.type FROM partname pn, part p WHERE pn.id_part=p.id " +
                "AND p.uname ='" + uname + "' order by pn.main desc";
            Com_GetPartnamesByCMD(paid, cmd);
        }

        internal void com_GetPartnamesByUnameVersion(Dictionary<int, GenericPart> paid, string uname, int version)
        {
            uname = ResS(uname);
            // Covers every part version in the revision range that PartVersion gives for version.
            var (dwgversion, lastdwgversion) =
                QUADATO.Harness.Core.Common.PartVersion.FromInt(version).GetRevisionsRange();
            string cmd =
                "select pn.id_part, pn.id_man, pn.partname, pn.type FROM partname pn, part p WHERE pn.id_part=p.id " +
                "AND p.uname ='" + uname + "' AND p.version >= " + dwgversion + " AND p.version <= " +
                lastdwgversion + " order by pn.main desc";
            Com_GetPartnamesByCMD(paid, cmd);
        }

        /// <summary>
        /// Rows must be part id, manufacturer id, name and type. Once p is set, the condition is
        /// true on every row, so each row looks up its own part in paid and skips ids that are
        /// missing. Unknown manufacturers trigger one cache reload before the row is skipped.
        /// </summary>
        internal void Com_GetPartnamesByCMD(Dictionary<int, GenericPart> paid, string cmd)
        {
            if (!FillReader(cmd))
                return;
            GenericPart p = null;
            int id = 0;
            int id_act = 0;
            while (_idr.Read())
            {
                id_act = _idr.GetInt32(0);
                if ((id != id_act) || (p != null)) // novy part
                {
                    if (!paid.ContainsKey(id_act))
                        continue;
                    p = paid[id_act];
                }
                id = id_act;
                int idcomp = _idr.GetInt32(1);
                if (!_companiesI.ContainsKey(idcomp)) // force companies update
                {
                    Com_LoadCompanies();
                    if (!_companiesI.ContainsKey(idcomp))
                    {
                        continue; // not found!
                    }
                }
                p.PartNames.Add(_idr.GetString(2), (PartnameType)_idr.GetInt32(3), _companiesI[idcomp]);
            }
            CloseReader();
        }

        /// <summary>
        /// First name flagged main=1, or the fixed marker string when there is none.
        /// </summary>
        internal string Com_GetMainPartName(int id)
        {
            string res;
            if (GetFirstRec("SELECT partname FROM partname WHERE main=1 AND id_part=" + id, out res))
                return res;

            return "@@##";
        }
        #endregion

        #region Links
        /// <summary>
        /// The child is identified by name, variant and version instead of an id. A null placement
        /// is stored as an empty string.
        /// </summary>
        internal void link_AddLink(int idparent, string partname, string variant, int version, LinkCategory category,
                                   LinkType type, double count, int unit, string placement)
        {
            ExecQuery(
                $"INSERT INTO link(id_parent,partname,variant,version,category,type,count,unit,placement) VALUES ({idparent},'{ResS(partname)}','{ResS(variant)}',{version},{(int)category},{(int)type},{Utils.Real2Str(count)},{unit},'{ResS(placement ?? string.Empty)}')");
        }

        /// <summary>
        /// Loads links for the parts keyed by database id. Each link row is matched to a child part
        /// by its main name, the variant, and version divided by 10000. Example: link version 30005
        /// and part version 30012 both give 3 and match; 40000 gives 4 and does not. When a
        /// Document category exists, document links match only parts in it and other links only
        /// parts outside it.
        /// </summary>
        internal void GetLinksForParts(Dictionary<int, GenericPart> parts)
        {
            if (parts.IsEmpty())
            {
                return;
            }

            using (var transaction = SqlHelper.BeginTransaction(_connection, IsolationLevel.Serializable))
            {
                object[] keys = parts.Keys.Select(key => (object)key).ToArray();

                SqlExpr join = Hpd.Link.PartName == Hpd.PartName.Name & Hpd.Link.Variant == Hpd.Part.Variant &
                               SqlExpr.Divide(Hpd.Link.Version, SqlExpr.Value(10000)) ==
                               SqlExpr.Divide(Hpd.Part.Version, SqlExpr.Value(10000));

                var partCategory = GetCategory(transaction, @where: Hpd.Category.Type == (int)CategoryType.Document);
                if (partCategory != null)
                {
                    var catId = partCategory[Hpd.Category.Id].SafeCastValue<int>().Value;
                    // The category id is cast to CategoryType and compared with part.category,
                    // which holds category ids.
                    var docTypeCat = (CategoryType)catId;

                    var joinDocument = Hpd.Part.Category == docTypeCat & Hpd.Link.Category == (int)LinkCategory.Document |
                               Hpd.Part.Category != docTypeCat & Hpd.Link.Category != (int)LinkCategory.Document;

                    join &= joinDocument;
                }

                var response = new Select
                {
                    From = Hpd.Part.TableName,
                    Join = new Join(Hpd.PartName.TableName, Hpd.PartName.IdPart, Hpd.Part.Id)
                                .JoinTo(Hpd.Link.TableName, join),
                    Where = (Hpd.PartName.Main == 1) & SqlExpr.In(Hpd.Link.IdParent, keys)
                }.GetRows(transaction);

                // A null response rolls back and leaves the parts unchanged.
                if (response == null)
                {
                    transaction.Rollback();
                    return;
                }

                foreach (var row in response)
                {
                    var parentId = row[Hpd.Link.IdParent].SafeCastValue<int>() ?? -1;
                    if (parentId != -1)
                    {
                        // Only parents listed in keys pass the IN filter, so the indexer finds
                        // every parentId.
                        var part = parts[parentId];
                        var link = GetLinkFromSqlData(row);
                        if (link != null)
                        {
                            part.Links.Add(link);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One row with id and type, filtered by where.
        /// </summary>
        private SqlData GetCategory(IDbTransaction transaction, SqlExpr @where = null)
        {
            return
                new Select(Hpd.Category.Id, Hpd.Category.Type)
                {
                    Top = 1,
                    From = Hpd.Category.TableName,
                    Where = @where
                }.GetRow(transaction);
        }

        /// <summary>
        /// Null for a null row or when guid, name or version is missing. Other missing fields get
        /// defaults: variant "1", link category 1, type 0, count 0, unit -1, empty placement.
        /// </summary>
        private GUIDVerLinkEntry GetLinkFromSqlData(SqlData sqlRow)
        {
            if (sqlRow == null)
            {
                return null;
            }

            var guid = sqlRow[Hpd.Part.Guid].SafeCastRef<string>();
            var partName = sqlRow[Hpd.PartName.Name].SafeCastRef<string>();
            var version = sqlRow[Hpd.Part.Version].SafeCastValue<int>();
            var variant = sqlRow[Hpd.Part.Variant].SafeCastRef<string>() ?? "1";
            var category = (LinkCategory)(sqlRow[Hpd.Link.Category].SafeCastValue<int>() ?? 1);
            var type = (LinkType)(sqlRow[Hpd.Link.Type].SafeCastValue<int>() ?? 0);
            var count = sqlRow[Hpd.Link.Count].SafeCastValue<double>() ?? 0.0;
            var placement = sqlRow[Hpd.Link.Placement].SafeCastRef<string>() ?? string.Empty;
            var unit = sqlRow[Hpd.Link.Unit].SafeCastValue<int>() ?? -1;

            if (guid == null || partName == null || !version.HasValue)
            {
                return null;
            }

            return new GUIDVerLinkEntry(guid, partName, variant, version.Value, category, type, count, unit, placement);
        }
        #endregion

        #region Queries
        // Select vsechny family (string) vsech parts v dbase
        internal List<string> Q_GetAllFamilies()
        {
            // Distinct non-null, non-empty families. An empty list when the query fails.
            var families = new List<string>();
            if (!FillReader("SELECT DISTINCT family from part"))
                return families;
            while (_idr.Read())
            {
                if (!_idr.IsDBNull(0) && (_idr.GetString(0) != string.Empty))
                    families.Add(_idr.GetString(0));
            }
            CloseReader();
            return families;
        }

        // Select vsechny comapny(string) vsech parts v dbase
        internal List<string> Q_GetAllCompanies()
        {
            // Distinct non-null manufacturer names, or an empty list when the query fails.
            var companies = new List<string>();
            if (!FillReader("SELECT DISTINCT name from manufacturer"))
                return companies;
            while (_idr.Read())
            {
                if (!_idr.IsDBNull(0))
                    companies.Add(_idr.GetString(0));
            }
            CloseReader();
            return companies;
        }
        #endregion

        #region Utils
        /// <summary>
        /// The format slots are out of order: {0} is uname, {1} the old version, {2} the new
        /// version. Every row with that exact uname and version is changed.
        /// </summary>
        internal void U_UpdatePartVersion(string uname, int old, int newver)
        {
            ExecQuery("UPDATE part SET version={2} WHERE uname='{0}' AND version={1}",
                      ResS(uname), old, newver);
        }

        /// <summary>
        /// Parts whose category has the given type. 0 when the query fails.
        /// </summary>
        internal int GetPartCount(int type)
        {
            int count;
            GetFirstRec1("select count(p.id) from part p, category c where p.category = c.id and c.type={0}", out count,
                         type.ToString());
            return count;
        }

        /// <summary>
        /// Runs the cleanup in its own serializable transaction and commits it.
        /// </summary>
        internal void RemoveUnusedCustomProperties()
        {
            using (var transaction = SqlHelper.BeginTransaction(_connection, IsolationLevel.Serializable))
            {
                RemoveUnusedCustomProperties(transaction);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Removable means user-defined (IsUserDefined) and referenced by no propval row. Deleting
        /// any of them bumps lastupdate, so other clients reload their data on their next timer
        /// tick.
        /// </summary>
        internal void RemoveUnusedCustomProperties(IDbTransaction transaction)
        {
            var usedProps = GetAllUsedPropertiesIds(transaction);

            var removableCustomPropsIds = GetAllPropertiesDict(transaction)
                .Where(p => p.Value.IsUserDefined)
                .Select(p => p.Key)
                .Except(usedProps)
                .ToList();

            if (removableCustomPropsIds.Any())
            {
                RemoveProperties(transaction, removableCustomPropsIds);
                SetLastUpdate();
            }
        }

        /// <summary>
        /// (uname, version) pairs are collected and the reader is closed before deleting, because
        /// Part_RemovePart reuses _cmd and closes _idr. Each part is removed with its data and
        /// inbound links, then the category row. Nothing is removed if the lookup or the listing
        /// query fails.
        /// </summary>
        internal void Cat_RemoveCategory(Category c)
        {
            var catid = Cat_GetCatID(c.Path, (int)c.Type);
            if (catid <= 0)
            {
                return;
            }

            List<(string uname, int version)> unames = new List<(string uname, int version)>();

            if (!FillReader("SELECT uname, version FROM part WHERE category=" + catid))
                return;
            while (_idr.Read())
            {
                unames.Add((_idr.GetString(0), _idr.GetInt32(1)));
            }
            CloseReader();
            foreach (var (uname, version) in unames)
            {
                Part_RemovePart(uname, version, true);
            }

            ExecQuery("DELETE FROM category WHERE id=" + catid);
        }

        internal void RemoveProperties(IDbTransaction transaction, List<int> ids)
        {
            // Ids are passed to the IN condition as strings.
            object[] values = ids.Select(id => (object)id.ToString()).ToArray();
            var condition = SqlExpr.In(Hpd.Property.Id, values);
            new Delete(Hpd.Property.TableName) { Where = condition }.Execute(transaction);
        }
        #endregion

        #region Sql helpers
        /// <summary>
        /// Doubles single quotes for use inside SQL string literals and trims spaces. Null stays
        /// null. Example: " a'b " becomes "a''b".
        /// </summary>
        internal static string ResS(string s)
        {
            return s?.Replace("'", "''").Trim();
        }

        /// <summary>
        /// Returns the affected row count, -1 for statements without one (such as DDL), and -2 when
        /// anything throws. Callers test for -2: "create table ALOCK" giving -2 is read as "the
        /// table already exists". Parameters are cleared so values left from the pattern/material
        /// commands are not sent.
        /// </summary>
        internal int ExecQuery(string cmd)
        {
            try
            {
                _cmd.CommandText = cmd;
                _cmd.Parameters.Clear();
                return _cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
                Log.WriteVerbose("MSSQL : execquery {0}", cmd);
                return -2;
            }
        }

        /// <summary>
        /// Values are formatted in unchanged, so callers must pass them through ResS themselves.
        /// </summary>
        internal int ExecQuery(string pcmd, params object[] vals)
        {
            return ExecQuery(string.Format(pcmd, vals));
        }

        /// <summary>
        /// Takes the first column of the first row. No row gives false. The cast is an unboxing, so
        /// the column type must match T exactly; a mismatch or a DBNull is logged and also gives
        /// false. An open _idr is not closed here.
        /// </summary>
        private bool GetFirstRec<T>(string cmd, out T val)
        {
            _cmd.CommandText = cmd;
            try
            {
                object result = _cmd.ExecuteScalar();
                if (result == null)
                {
                    val = default(T);
                    return false;
                }
                val = (T)result;
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, true);
                val = default(T);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Formats the string values into paramcmd and runs GetFirstRec.
        /// </summary>
        private bool GetFirstRec1<T>(string paramcmd, out T val, params string[] vals)
        {
            return GetFirstRec(string.Format(paramcmd, vals), out val);
        }

        /// <summary>
        /// Closes any open _idr first so the scalar command does not fail while a reader is still
        /// open on the connection.
        /// </summary>
        private bool TryGetFirstRec<T>(string cmd, out T val)
        {
            CloseReader();
            return GetFirstRec(cmd, out val);
        }

        /// <summary>
        /// Formats vals into paramcmd, then closes _idr and reads the first value.
        /// </summary>
        private bool TryGetFirstRec<T>(string paramcmd, out T val, params string[] vals)
        {
            return TryGetFirstRec(string.Format(paramcmd, vals), out val);
        }

        /// <summary>
        /// Formats the string values into paramcmd before opening the reader.
        /// </summary>
        private bool FillReader(string paramcmd, params string[] values)
        {
            return FillReader(string.Format(paramcmd, values));
        }

        /// <summary>
        /// Only one _idr exists at a time, and opening a new one closes the previous one. Callers
        /// must call CloseReader after iterating. A failed query is logged verbosely and returns
        /// false.
        /// </summary>
        private bool FillReader(string cmd)
        {
            CloseReader();
            _cmd.CommandText = cmd;
            try
            {
                _idr = _cmd.ExecuteReader();
            }
            catch (Exception ex)
            {
                Log.WriteVerbose("MSSQL : FillReader {0} -> {1}", cmd, ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Disposes and forgets _idr, and does nothing when none is open.
        /// </summary>
        private void CloseReader()
        {
            if (_idr != null)
            {
                _idr.Dispose();
                _idr = null;
            }
        }

        /// <summary>
        /// Same pattern on _con2. _cmd2 is recreated on _con2 when it is null.
        /// </summary>
        private bool FillReader2(string cmd)
        {
            CloseReader2();
            if (_cmd2 == null)
            {
                _cmd2 = new SqlCommand();
                _cmd2.Connection = _con2;
            }
            _cmd2.CommandText = cmd;
            try
            {
                _idr2 = _cmd2.ExecuteReader();
            }
            catch (Exception ex)
            {
                Log.WriteException(ex, true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Disposes and forgets _idr2, and does nothing when none is open.
        /// </summary>
        private void CloseReader2()
        {
            if (_idr2 != null)
            {
                _idr2.Dispose();
                _idr2 = null;
            }
        }
        #endregion

        #region Binary data
        /// <summary>
        /// Looks the name up under the fixed id_part value used here rather than a real part id.
        /// </summary>
        internal bool _bin_HasBinaryData(string id)
        {
            using (var cmd = new SqlCommand("SELECT 1 FROM data WHERE id_part=@id AND name=@name", _con))
            {
                cmd.Parameters.Add("id", SqlDbType.Int).Value = -150000;
                cmd.Parameters.Add("name", SqlDbType.NVarChar, 255).Value = id;
                return cmd.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Null data deletes the entry. Otherwise an existing (id, name) row is updated and a
        /// missing one inserted. Values travel as parameters, so name is escaped only for the
        /// existence check.
        /// </summary>
        internal void _bin_Write(int id, string name, byte[] data)
        {
            if (data == null)
            {
                ExecQuery("DELETE FROM data WHERE id_part={0} AND name = N'{1}'", id, ResS(name));
                return;
            }

            SqlCommand cmd;
            int existing;
            if (TryGetFirstRec("select id_part from data where id_part={0} and name=N'{1}'", out existing, id.ToString(), ResS(name)))
            {
                cmd = new SqlCommand("UPDATE data SET val = @val WHERE id_part=@id AND name=@name", _con);
            }
            else
            {
                cmd = new SqlCommand("INSERT INTO data (id_part,name,val) VALUES(@id,@name,@val)", _con);
            }

            using (cmd)
            {
                var parameters = cmd.Parameters;
                parameters.Add("@id", SqlDbType.Int).Value = id;
                parameters.Add("@name", SqlDbType.NVarChar, 255).Value = name;
                parameters.Add("@val", SqlDbType.Image, data.Length).Value = data;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Null when no row exists or the stored value is empty.
        /// </summary>
        internal byte[] _bin_Read(int id, string name)
        {
            using (var stream = new MemoryStream())
            {
                _bin_Read(id, name, stream);
                if (stream.Length == 0)
                {
                    return null;
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// SequentialAccess streams the column in 100-byte chunks instead of loading it whole. A
        /// full chunk means more may follow. Example: 250 bytes are written as 100, 100, 50. A
        /// multiple such as 200 ends with a zero-length write. With no row, tofill is left
        /// untouched.
        /// </summary>
        internal void _bin_Read(int id, string name, Stream tofill)
        {
            var cmd = new SqlCommand("SELECT val FROM data WHERE id_part=@id AND name=@name", _con);
            cmd.Parameters.Add("id", SqlDbType.Int).Value = id;
            cmd.Parameters.Add("name", SqlDbType.NVarChar, 255).Value = name;
            using (SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
            {
                if (reader.Read())
                {
                    const int bufferSize = 100;
                    byte[] buffer = new byte[bufferSize];
                    long offset = 0;
                    long read = reader.GetBytes(0, offset, buffer, 0, bufferSize);
                    while (read == bufferSize)
                    {
                        tofill.Write(buffer, 0, (int)read);
                        offset += bufferSize;
                        read = reader.GetBytes(0, offset, buffer, 0, bufferSize);
                    }
                    tofill.Write(buffer, 0, (int)read);
                }
            }
        }

        /// <summary>
        /// Copies every named entry of one part to the other. If a part id is -1, nothing is read
        /// for it. Always returns true.
        /// </summary>
        internal bool _bin_Copy(GUIDVer from, GUIDVer to)
        {
            int fromId = Part_GetPartID(from.GUID, from.Version);
            int toId = Part_GetPartID(to.GUID, to.Version);
            // The name list is read completely and its reader closed before each _bin_Read opens a
            // new reader on _con.
            foreach (string name in _bin_getAllNames(fromId))
            {
                _bin_Write(toId, name, _bin_Read(fromId, name));
            }
            return true;
        }

        /// <summary>
        /// All entry names stored for a part, or an empty list when the query fails.
        /// </summary>
        internal List<string> _bin_getAllNames(int id)
        {
            var names = new List<string>();
            if (FillReader("SELECT name FROM data WHERE id_part={0}", id.ToString()))
            {
                while (_idr.Read())
                {
                    names.Add(_idr.GetString(0));
                }
                CloseReader();
            }
            return names;
        }
        #endregion

        #region Lock
        /// <summary>
        /// True when read-only, or when another client's ALOCK heartbeat has moved since the last
        /// check. Within 2350 ms of the last real check, the answer is !_lockActive without a
        /// query. Example: heartbeat 12 then 13 gives true; 13 twice gives false.
        /// </summary>
        public bool IsReadOnly()
        {
            if (_readOnly)
                return true;

            if (Environment.TickCount - _lockLastTickQuery <= _lockTimerInetrval)
                return !_lockActive;

            _lockLastTickQuery = Environment.TickCount;
            if (_lockActive)
                return false;

            if (ExecQuery("create table ALOCK (id int)") == -2)
            {
                int lockId;
                if (!GetFirstRec("select id from ALOCK", out lockId))
                    lockId = -2;
                if (lockId != _lockLastIDfromDBQuery && lockId != -2)
                {
                    _lockLastIDfromDBQuery = lockId;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Read-only connections start the timer for change polling and report failure. A second
        /// attempt within the interval waits 10 × 235 ms while pumping messages, about one
        /// heartbeat period, so a live holder's id has moved before it is read again. An unchanged
        /// foreign id, or an unreadable one (-2), lets this instance take the lock over.
        /// </summary>
        public bool Lock()
        {
            if (_readOnly)
            {
                _upTimer.Enabled = true;
                return false;
            }

            if (Environment.TickCount - _lockLastTick <= _lockTimerInetrval)
            {
                for (int i = 0; i < 10; i++)
                {
                    System.Threading.Thread.Sleep(235);
                    Application.DoEvents();
                }
            }
            _lockLastTick = Environment.TickCount;
            if (_lockActive)
                return true;

            if (ExecQuery("create table ALOCK (id int)") == -2)
            {
                int lockId;
                if (!GetFirstRec("select id from ALOCK", out lockId))
                    lockId = -2;
                if (lockId != _lockLastIDfromDB && lockId != -2)
                {
                    _lockLastIDfromDB = lockId;
                    return false;
                }
            }

            _lockActive = true;
            // Leaves exactly one ALOCK row with id 0 owned by this instance. The counter then
            // restarts, and the immediate tick writes 1.
            ExecQuery("delete from ALOCK", ++_lockCurrentID);
            ExecQuery("insert into ALOCK values(0)", ++_lockCurrentID);
            _lockCurrentID = 0;
            UpTimer_Tick(null, null);
            _upTimer.Enabled = true;
            return true;
        }

        /// <summary>
        /// The table is dropped only when this instance holds it. Read-only instances just stop
        /// polling.
        /// </summary>
        public void Unlock()
        {
            if (_readOnly)
            {
                _upTimer.Enabled = false;
                return;
            }
            if (_lockActive)
            {
                _upTimer.Enabled = false;
                ExecQuery("drop table ALOCK");
                _lockActive = false;
            }
        }

        /// <summary>
        /// Writes the next heartbeat value unless read-only. It then compares dbconfig.lastupdate
        /// with _lastUpdate and, when it is larger, raises LibraryContentChanged then
        /// LibraryChanged. Exceptions are swallowed so the timer keeps ticking.
        /// </summary>
        private void UpTimer_Tick(object sender, EventArgs e)
        {
            if (!_readOnly)
            {
                ExecQuery("update ALOCK set id = {0}", ++_lockCurrentID);
            }
            try
            {
                double lastUpdate = GetLastUpdate();
                if (lastUpdate > _lastUpdate)
                {
                    Singleton<EventProvider>.Instance.Invoke(NamedEvents.LibraryContentChanged, this);
                    Singleton<EventProvider>.Instance.Invoke(NamedEvents.LibraryChanged, this);
                    _lastUpdate = lastUpdate;
                }
            }
            catch
            {
            }
        }
        #endregion

        #region Tags
        /// <summary>
        /// Distinct tags over all parts, or an empty list when the query fails.
        /// </summary>
        internal List<string> GetAllTags()
        {
            var tags = new List<string>();
            if (FillReader("SELECT DISTINCT tag FROM parttag"))
            {
                while (_idr.Read())
                {
                    tags.Add(_idr.GetString(0));
                }
                CloseReader();
            }
            return tags;
        }

        /// <summary>
        /// Removes the tag from every part.
        /// </summary>
        internal void tag_deleteTag(string tag)
        {
            ExecQuery(" DELETE FROM parttag WHERE tag=N'{0}'", ResS(tag));
        }

        /// <summary>
        /// Positional insert of part id and tag.
        /// </summary>
        internal void tag_AddTag(int id_part, string tag)
        {
            ExecQuery("INSERT INTO parttag VALUES ( {0}, N'{1}')", id_part, ResS(tag));
        }

        /// <summary>
        /// Appends to the part's existing tags, creating the list when it is null.
        /// </summary>
        internal void tag_GetTagsByID(int id_part, GenericPart p)
        {
            string cmd = "select tag FROM parttag WHERE id_part=" + id_part;
            if (!FillReader(cmd))
                return;
            if (p.Tags == null)
                p.Tags = new StringList();
            while (_idr.Read())
            {
                p.Tags.Add(_idr.GetString(0));
            }
            CloseReader();
        }

        internal void tag_GetTagsByCat(Dictionary<int, GenericPart> paid, int id_cat)
        {
            // Tags of every part in the category.
            _tag_GetTagsByCMD(paid, "select p.id, t.tag FROM part p, parttag t WHERE p.id=t.id_part AND p.category={0}".FormatMe(id_cat));
        }

        internal void tag_GetTagsByUname(Dictionary<int, GenericPart> paid, string uname)
        {
            _tag_GetTagsByCMD(paid, "select p.id, t.tag FROM part p, parttag t WHERE p.id=t.id_part AND p.uname='{0}'".FormatMe(ResS(uname)));
        }

        /// <summary>
        /// Rows must be part id and tag. Every part id returned must be a key of paid, or the
        /// indexer throws KeyNotFoundException. Tags are appended, and a missing list is created.
        /// </summary>
        internal void _tag_GetTagsByCMD(Dictionary<int, GenericPart> paid, string cmd)
        {
            if (!FillReader(cmd))
                return;
            GenericPart p = null;
            int id = 0;
            int id_act = 0;
            while (_idr.Read())
            {
                id_act = _idr.GetInt32(0);
                if ((id != id_act) || (p != null))
                {
                    p = paid[id_act];
                }
                id = id_act;
                if (p.Tags == null)
                    p.Tags = new StringList();
                p.Tags.Add(_idr.GetString(1));
            }
            CloseReader();
        }
        #endregion

        #region Pattern/Material
        /// <summary>
        /// Converts the GUID to the string form stored in the uname columns.
        /// </summary>
        public string GS(Guid g)
        {
            return GuidUtils.GUIDtoString(g);
        }

        /// <summary>
        /// The table name comes from one of two fixed strings, and the values travel as parameters.
        /// Parameters are cleared afterwards so the next command on _cmd does not carry them;
        /// ExecQuery clears them too.
        /// </summary>
        public void CreatePatMat(Guid id, int ver, string name, bool pattern)
        {
            string table = pattern ? "pattern" : "material";
            _cmd.CommandText = "INSERT INTO [dbo].[{0}] ([uname], [version] ,[name]) VALUES ( @uname, @version, @name)".FormatMe(table);
            _cmd.Parameters.AddWithValue("@uname", GS(id));
            _cmd.Parameters.AddWithValue("@version", ver);
            _cmd.Parameters.AddWithValue("@name", name);
            _cmd.ExecuteNonQuery();
            _cmd.Parameters.Clear();
        }

        public void DeletePatMat(Guid uid, bool pattern)
        {
            string table = pattern ? "pattern" : "material";
            // Removes the row with this uname from the chosen table.
            _cmd.CommandText = "DELETE FROM [dbo].[{0}] WHERE [uname] =  @uname".FormatMe(table);
            _cmd.Parameters.AddWithValue("@uname", GS(uid));
            _cmd.ExecuteNonQuery();
            _cmd.Parameters.Clear();
        }

        /// <summary>
        /// uname and version of the matching row, or null when none exists or the query fails.
        /// </summary>
        public Tuple<string, int> GetPatMat(Guid uid, bool pattern)
        {
            Tuple<string, int> result = null;
            string table = pattern ? "pattern" : "material";
            if (FillReader("SELECT [uname], [version], [name]  FROM [dbo].[{0}] WHERE [uname] = '{1}'", table, GS(uid)))
            {
                if (_idr.Read())
                {
                    result = new Tuple<string, int>(_idr.GetString(0), _idr.GetInt32(1));
                }
                CloseReader();
            }
            return result;
        }

        /// <summary>
        /// An iterator: the query runs on the first MoveNext, and _idr stays open between yields.
        /// Any FillReader or TryGetFirstRec call during enumeration closes it. Abandoning the loop
        /// early leaves the reader open until the next one is opened.
        /// </summary>
        public IEnumerable<Tuple<string, int>> GetPatMats(bool pattern)
        {
            string table = pattern ? "pattern" : "material";
            if (FillReader("SELECT [uname], [version], [name]  FROM [dbo].[{0}]", table))
            {
                while (_idr.Read())
                {
                    yield return new Tuple<string, int>(_idr.GetString(0), _idr.GetInt32(1));
                }
                CloseReader();
            }
        }

        public void UpdatePatMat(Guid id, int ver, string name, bool pattern)
        {
            string table = pattern ? "pattern" : "material";
            // Updates version and name of the row with this uname, then clears the parameters.
            _cmd.CommandText = "UPDATE [dbo].[{0}] SET [version] = @version, [name] = @name WHERE[uname] = @uname ".FormatMe(table);
            _cmd.Parameters.AddWithValue("@uname", GS(id));
            _cmd.Parameters.AddWithValue("@version", ver);
            _cmd.Parameters.AddWithValue("@name", name);
            _cmd.ExecuteNonQuery();
            _cmd.Parameters.Clear();
        }
        #endregion

        /// <summary>
        /// Orders property rows for CheckPropertyDuplicates. Compare returns -1 when x maps to a
        /// defined FLEX_PROPERTY, else 1 when y does, else 0. Rows of known system properties
        /// therefore sort first and are the ones kept.
        /// </summary>
        private class SqlDataComparer : IComparer<SqlData>
        {
            private readonly Hpd _database;

            public SqlDataComparer(Hpd database)
            {
                _database = database;
            }

            public int Compare(SqlData x, SqlData y)
            {
                var proper1 = new PropDef((QUADATO.Harness.Common.UNIT_CLASS)(int)x[_database.Property.UnitClass], (string)x[_database.Property.Name], (PROP_TYPE)(int)x[_database.Property.PropType]);
                var proper2 = new PropDef((QUADATO.Harness.Common.UNIT_CLASS)(int)y[_database.Property.UnitClass], (string)y[_database.Property.Name], (PROP_TYPE)(int)y[_database.Property.PropType]);
                if (ReferenceEquals(x, y))
                {
                    return 0;
                }
                if (Enum<FLEX_PROPERTY>.IsDefined(proper1.GetFlexProperty()))
                {
                    return -1;
                }
                if (Enum<FLEX_PROPERTY>.IsDefined(proper2.GetFlexProperty()))
                {
                    return 1;
                }
                return 0;
            }
        }
    }
}
