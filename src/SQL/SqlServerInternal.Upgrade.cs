/*
 * Schema versioning and upgrade of the library database. TestTables decides the upgrade type, and
 * UpgradeLibraryForm calls UpgradeVersion. That runs LowLevelUpgrade, then HighLevelUpgrade, then
 * checks that dbconfig holds CurrentDBVersion. Each schema step runs in its own serializable
 * transaction and writes its own version number, so an interrupted run resumes after the last
 * committed step. Static property-cleanup helpers take an Hpd descriptor so they can run against
 * any table set.
 */
using QUADATO.Harness.Common;
using QUADATO.Harness.Common.Extensions;
using QUADATO.Harness.Common.IoC;
using QUADATO.Harness.Common.Utils;
using QUADATO.Harness.Core;
using QUADATO.Harness.Core.Common;
using QUADATO.Harness.Core.Extensions;
using QUADATO.Harness.Core.Interfaces;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Library.Collections;
using QUADATO.Harness.Core.Library.Exceptions;
using QUADATO.Harness.Core.LibEntities;
using QUADATO.Harness.Core.LibEntities.Enums;
using QUADATO.Harness.Core.Props;
using QUADATO.Harness.Core.Utils;
using QUADATO.Harness.StdProviders.Constants;
using QUADATO.Harness.StdProviders.MasterData.Mapping.DataKeys;
using QUADATO.Harness.StdProviders.SqlCommon;
using QUADATO.Harness.StdProviders.SqlCommon.SqlHelpers;
using Point = QUADATO.Harness.MathLib.Point;
using Version = QUADATO.Harness.Core.Common.Version;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System;
using QUADATO.Harness.MathLib.Utils;
using System.Windows.Forms;
using System.Data.SqlClient;


namespace QUADATO.Harness.StdProviders.SQL
{
    internal partial class SqlServerInternal
    {
        /// <summary>
        /// Schema version this code reads and writes. TestTables compares dbconfig.version with it,
        /// and LowLevelUpgrade ends by writing it.
        /// </summary>
        private const int CurrentDBVersion = 9022;

        #region DebugWrite
        /// <summary>
        /// Logs the start of the step that brings the database to toVersion.
        /// </summary>
        private void DebugWrite_UpgradeStart(int toVersion)
        {
            DebugWrite_Upgrade("Starting upgrade to version {0}", toVersion);
        }

        /// <summary>
        /// Adds the upgrade prefix before the message is logged.
        /// </summary>
        private void DebugWrite_Upgrade(string msg, params object[] args)
        {
            DebugWrite("DB Upgrade - " + msg.FormatMe(args));
        }

        /// <summary>
        /// A null message is ignored. Output goes to the verbose log with the provider prefix.
        /// </summary>
        private void DebugWrite(string msg, params object[] args)
        {
            if (msg == null)
            {
                return;
            }
            Log.WriteVerbose("Sql HpD Provider: " + msg.FormatMe(args));
        }
        #endregion



        /// <summary>
        /// Reads the version inside its own serializable transaction.
        /// </summary>
        private int GetLibraryVersion()
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(_connection, IsolationLevel.Serializable))
            {
                return GetLibraryVersion(transaction);
            }
        }
        /// <summary>
        /// Version of the first dbconfig row. A missing row throws
        /// LibraryProviderWrongVersionException.
        /// </summary>
        private int GetLibraryVersion(IDbTransaction transaction)
        {
            int? libVersion =
                new Select(Hpd.DbConfig.Version)
                    {
                        Top = 1,
                        From = Hpd.DbConfig.TableName
                    }
                            .GetFirstRecord<int>(transaction);
            if (libVersion == null)
            {
                throw new LibraryProviderWrongVersionException();
            }
            return libVersion.Value;
        }

        /// <summary>
        /// Writes the version in its own transaction and commits it.
        /// </summary>
        private void SetLibraryVersion(int version)
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(_connection, IsolationLevel.Serializable))
            {
                SetLibraryVersion(transaction, version);
                transaction.Commit();
            }
        }
        /// <summary>
        /// Sets dbconfig.version with no Where condition on the update.
        /// </summary>
        private void SetLibraryVersion(IDbTransaction transaction, int version)
        {
            new Update(Hpd.DbConfig.TableName, new SqlData
            {
                {Hpd.DbConfig.Version, version}
            }).Execute(transaction);
        }


        /// <summary>
        /// Work callback of UpgradeLibraryForm. Schema steps run before the per-part data upgrade.
        /// The stored version must then equal CurrentDBVersion. The form is told the result, and
        /// any exception is rethrown after Finish(false).
        /// </summary>
        private void UpgradeVersion(UpgradeType upgradeType)
        {
            try
            {
                if (upgradeType.HasFlag(UpgradeType.LowLevel))
                {
                    LowLevelUpgrade();
                }
                if (upgradeType.HasFlag(UpgradeType.HighLevel))
                {
                    HighLevelUpgrade();
                }
                using (var transaction = SqlHelper.BeginTransaction(_connection, IsolationLevel.Serializable))
                {
                    if (GetLibraryVersion(transaction) != CurrentDBVersion)
                    {
                        throw new LibraryProviderWrongVersionException();
                    }
                    transaction.Commit();
                }

                _upgradForm.Finish(true);
            }
            catch
            {
                _upgradForm.Finish(false);
                throw;
            }
        }

        /// <summary>
        /// Loads every part through _parent and runs the data upgrade manager on each. Parts the
        /// manager adds are appended and handled in the same loop, because the loop re-reads
        /// parts.Count. The progress maximum of 2 × count covers this pass and the link-renaming
        /// pass. Parts that fail to load are skipped.
        /// </summary>
        private void HighLevelUpgrade()
        {
            #region v6000 vs v6005 upgrades

            List<SqlData> partsData;

            var upgradeManager = SimpleIoCContainer.GetInstance<IDataUpgradeManager>();
            upgradeManager.PrepareForUpgrade();

            using (IDbTransaction transaction = SqlHelper.BeginTransaction(_connection, IsolationLevel.Serializable))
            {
                partsData =
                    new Select(Hpd.Part.Guid, Hpd.Part.Version)
                    {
                        From = Hpd.Part.TableName
                    }.GetRows(transaction);

                transaction.Commit();
            }

            int progress = 0;
            _upgradForm.SetMaximum(2 * partsData.Count);
            var parts = new List<GenericPart>(partsData.Count);
            foreach (var part in partsData)
            {
                // Rows are read first in a committed transaction. Loading through _parent happens
                // afterwards, outside it.
                GenericPart tempPart = _parent.GetPart(new GUIDVer(part[Hpd.Part.Guid] as string, (int)part[Hpd.Part.Version]));
                if (tempPart != null)
                {
                    parts.Add(tempPart);
                }
            }
            // Old name to new name for parts the upgrade renamed. If two parts share an old name,
            // the later rename wins.
            var changedNamesOldToNew = new Dictionary<string, string>();
            for (var idx = 0; idx < parts.Count; idx++)
            {
                var part = parts[idx];
                var oldName = part.Name;
                var upgradeData = new UpgradePartData(part);
                var addedParts = upgradeManager.FullUpgrade(upgradeData, _parent);
                if (addedParts.Count > 0)
                {
                    parts.AddRange(addedParts);
                    _upgradForm.SetMaximum(_upgradForm.GetMaximum() + addedParts.Count);
                }
                if (part.Name != oldName)
                {
                    changedNamesOldToNew[oldName] = part.Name;
                }
                _upgradForm.SetProgressValue(progress++);
            }

            // The second pass continues the progress bar from parts.Count.
            ChangeNamesOfLinks(parts.Count, parts, changedNamesOldToNew);

            #endregion
        }

        /// <summary>
        /// Rewrites link names through one dictionary lookup. A link to A, where A became B and B
        /// became C, ends up pointing to B. Only parts with a changed link are saved, after
        /// Registered is cleared. idx is the progress value to continue from.
        /// </summary>
        private void ChangeNamesOfLinks(int idx, List<GenericPart> allParts, Dictionary<string, string> changedNamesOldToNew)
        {
            foreach (GenericPart part in allParts)
            {
                bool updatePart = false;
                foreach (GUIDVerLinkEntry link in part.Links)
                {
                    if (changedNamesOldToNew.ContainsKey(link.PartName))
                    {
                        updatePart = true;
                        link.PartName = changedNamesOldToNew[link.PartName];
                    }
                }
                if (updatePart)
                {
                    part.Registered = false;
                    _parent.UpdatePart(part);
                }
                _upgradForm.SetProgressValue(idx++);
            }
        }

        /// <summary>
        /// The stored version is read once, so every check compares the starting value. Example:
        /// from 9015 it sets 9016, runs the 9017, 9018, 9019 and 9020 steps, then writes 9021 and
        /// 9022. Steps must stay in ascending order because each one writes its own number.
        /// </summary>
        private void LowLevelUpgrade()
        {
            try
            {
                int version = GetLibraryVersion();

                // 4001 is the lowest version TestTables lets through to this point.
                if (version < 5006)
                {
                    UpgradeVersion_4001To5006();
                }
                if (version < 6002)
                {
                    SetLibraryVersion(6002);
                }
                if (version < 6003)
                {
                    UpgradeVersion_6002To6003();
                }
                if (version < 6004)
                {
                    SetLibraryVersion(6004);
                }
                if (version < 6005)
                {
                    UpgradeVersion_6004To6005();
                }

                if (version < 6006)
                {
                    SetLibraryVersion(6006);
                }
                if (version < 6007)
                {
                    SetLibraryVersion(6007);
                }
                if (version < 7000)
                {
                    SetLibraryVersion(7000);
                }
                if (version < 7001)
                {
                    SetLibraryVersion(7001);
                }
                #region SMClients
                if (version < 8000)
                {
                    SetLibraryVersion(8000);
                }
                if (version < 8001)
                {
                    SetLibraryVersion(8001);
                }
                #endregion

                if (version < 9000)
                {
                    SetLibraryVersion(9000);
                }

                if (version < 9001)
                {
                    SetLibraryVersion(9001);
                }

                if (version < 9002)
                {
                    SetLibraryVersion(9002);
                }

                if (version < 9003)
                {
                    SetLibraryVersion(9003);
                }

                if (version < 9004)
                {
                    SetLibraryVersion(9004);
                }

                if (version < 9005)
                {
                    SetLibraryVersion(9005);
                }

                if (version < 9006)
                {
                    SetLibraryVersion(9006);
                }

                if (version < 9007)
                {
                    SetLibraryVersion(9007);
                }

                if (version < 9008)
                {
                    SetLibraryVersion(9008);
                }

                if (version < 9009)
                {
                    UpgradeVersion_9008To9009();
                }

                if (version < 9010)
                {
                    SetLibraryVersion(9010);
                }

                if (version < 9011)
                {
                    SetLibraryVersion(9011);
                }

                if (version < 9012)
                {
                    SetLibraryVersion(9012);
                }

                if (version < 9013)
                {
                    UpgradeVersion_9012To9013();
                }
                if (version < 9014)
                {
                    SetLibraryVersion(9014);
                }
                if (version < 9015)
                {
                    UpgradeVersion_9014To9015();
                }
                if (version < 9016)
                {
                    SetLibraryVersion(9016);
                }
                if (version < 9017)
                {
                    UpgradeVersion_9016To9017();
                }
                if (version < 9018)
                {
                    UpgradeVersion_9017To9018();
                }
                if (version < 9019)
                {
                    UpgradeVersion_9018To9019();
                }
                if (version < 9020)
                {
                    UpgradeVersion_9019To9020();
                }
                if (version < 9021)
                {
                    SetLibraryVersion(9021);
                }

                // Final bump for versions above the last step that has its own code.
                if (version < CurrentDBVersion)
                {
                    SetLibraryVersion(CurrentDBVersion);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
                throw;
            }
        }

        /// <summary>
        /// Scans partname rows with id_man 1 together with each part's VERSION value. The first row
        /// per (name, minor, major) key is kept. A later duplicate gets a unique random-value name
        /// of at most 255 characters and a build-incremented version, written to partname, part and
        /// the VERSION propval in one batch. Rows that cannot get a unique name are skipped and not
        /// recorded.
        /// </summary>
        private void FixPartNameDuplicities(IDbTransaction transaction)
        {
            #region Fix duplicit partName v6.4.2/9012

            int manDefault = 1;
            List<QUADATO.Harness.Core.Common.PartNameMinorMajorVer> partNamesVersions =
                new List<QUADATO.Harness.Core.Common.PartNameMinorMajorVer>();

            Select sel = new Select
            {
                From = Hpd.Part.TableName,
                Join = new Join(Hpd.PartName.TableName, Hpd.Part.Id, Hpd.PartName.IdPart)
                            .JoinTo(new Join(Hpd.Propval.TableName, Hpd.Propval.IdPart, Hpd.Part.Id))
                            .JoinTo(new Join(Hpd.Property.TableName, Hpd.Property.Id, Hpd.Propval.IdProp)),
                Where = Hpd.PartName.IdMan == manDefault & Hpd.Property.Name == PropDefArray.Instance[FLEX_PROPERTY.VERSION]
            };

            foreach (var row in sel.GetRows(transaction))
            {
                if (!(row[Hpd.Part.Version] is DBNull)
                    && !(row[Hpd.PartName.Name] is DBNull)
                    && !(row[Hpd.PartName.IdPart] is DBNull)
                    && !(row[Hpd.Property.Id] is DBNull))
                {
                    int version = (int)row[Hpd.Part.Version];
                    int idPart = (int)row[Hpd.PartName.IdPart];
                    int idProp = (int)row[Hpd.Property.Id];
                    string curPartName = row[Hpd.PartName.Name] as string;

                    if (curPartName != null)
                    {
                        QUADATO.Harness.Core.Common.PartVersion pv = QUADATO.Harness.Core.Common.PartVersion.FromInt(version);
                        QUADATO.Harness.Core.Common.PartNameMinorMajorVer curPartNameVer =
                            new QUADATO.Harness.Core.Common.PartNameMinorMajorVer(curPartName, pv.Minor, pv.Major);
                        // A row is a duplicate when the list already holds an equal
                        // name/minor/major key.
                        if (partNamesVersions.Contains(curPartNameVer))
                        {//change version od current part
                            string repName = curPartNameVer.GetUniquePartName(partNamesVersions, 255, UniquePartNameMethod.RandomValue);
                            if (repName == null)
                            {
                                continue;
                            }
                            curPartNameVer.PartName = repName;
                            int newVer = Utils.IncrementBuildVersion(version);

                            StringBuilder queyBuilder = new StringBuilder();

                            var pnameScript = new Update(Hpd.PartName.TableName, new SqlData
                            {
                                { Hpd.PartName.Name, repName }
                            })
                            { Where = Hpd.PartName.IdPart == idPart & Hpd.PartName.IdMan == manDefault };
                            queyBuilder.Append(pnameScript.ToStringQuery() + " ");

                            var partScript = new Update(Hpd.Part.TableName, new SqlData
                            {
                                {Hpd.Part.Version, newVer},
                            })
                            { Where = Hpd.Part.Id == idPart };
                            queyBuilder.Append(partScript.ToStringQuery() + " ");

                            var propvalScript = new Update(Hpd.Propval.TableName, new SqlData()
                                {
                                    {Hpd.Propval.NumVal1, newVer}
                                })
                            { Where = Hpd.Propval.IdPart == idPart & Hpd.Propval.IdProp == idProp };
                            queyBuilder.Append(propvalScript.ToStringQuery() + " ");

                            SqlHelper.ExecuteNonQuery(transaction, queyBuilder.ToString());
                        }
                        // The renamed key is recorded as well, so later rows are checked against
                        // the new name.
                        partNamesVersions.Add(curPartNameVer);
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// Adds the part variant column (length 3, value "1") and then fixes duplicate names in the
        /// same transaction, so either both changes are committed or neither is.
        /// </summary>
        private void UpgradeVersion_9012To9013()
        {
            #region v9012 -> v9013

            using (var transaction = SqlHelper.BeginTransaction(_connection, IsolationLevel.Serializable))
            {
                DebugWrite_UpgradeStart(9013);
                SqlUpdateHelper.AddNewUnicodeVarcharColumn(transaction, Hpd.Part.TableName, Hpd.Part.Variant.Column, 3, "1", true);
                this.FixPartNameDuplicities(transaction);
                SetLibraryVersion(transaction, 9013);
                transaction.Commit();
            }

            #endregion
        }
        /// <summary>
        /// Adds the link placement column and primary key through the shared helper.
        /// </summary>
        private void UpgradeVersion_9014To9015()
        {
            #region v9014 -> v9015

            using (IDbTransaction transaction = SqlHelper.BeginTransaction(_connection, IsolationLevel.Serializable))
            {
                DebugWrite_UpgradeStart(9015);

                SqlCommonDbUpgrades.AddPlacementAndPrimaryKey(transaction, Hpd);
                
                SetLibraryVersion(transaction, 9015);
                transaction.Commit();
            }

            #endregion
        }




        /// <summary>
        /// Creates the pattern and material tables only when they are missing, with uname as
        /// primary key.
        /// </summary>
        private void UpgradeVersion_4001To5006()
        {
            #region v4001 -> v5006 - cpm end

            using (var transaction = SqlHelper.BeginTransaction(_connection, IsolationLevel.Serializable))
            {
                DebugWrite_UpgradeStart(5006);
                if (!SqlHelper.TableExists(transaction, Hpd.Pattern.TableName))
                {
                    SqlHelper.ExecuteNonQuery(transaction, "CREATE TABLE pattern  (id int identity(1,1)  NOT NULL, uname nvarchar(100) NOT NULL PRIMARY KEY, version int NOT NULL, name nvarchar(255) NOT NULL )");
                }
                if (!SqlHelper.TableExists(transaction, Hpd.Material.TableName))
                {
                    SqlHelper.ExecuteNonQuery(transaction, "CREATE TABLE material (id int identity(1,1)  NOT NULL, uname nvarchar(100) NOT NULL PRIMARY KEY, version int NOT NULL, name nvarchar(255) NOT NULL )");
                }

                SetLibraryVersion(transaction, 5006);
                transaction.Commit();
            }

            #endregion
        }

        /// <summary>
        /// Merges duplicate property rows, then aligns stored definitions with the system ones, all
        /// in one transaction.
        /// </summary>
        private void UpgradeVersion_6002To6003()
        {
            using (var transaction = SqlHelper.BeginTransaction(_connection, IsolationLevel.Serializable))
            {
                DebugWrite_UpgradeStart(6003);

                CheckPropertyDuplicates(transaction, Hpd);
                this.CorrectPropertyDefinitions(transaction);

                SetLibraryVersion(transaction, 6003);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Adds the data version columns to the part table.
        /// </summary>
        private void UpgradeVersion_6004To6005()
        {
            using (var transaction = SqlHelper.BeginTransaction(_connection, IsolationLevel.Serializable))
            {
                DebugWrite_UpgradeStart(6005);

                SqlUpdateHelper.AddDataVersions(transaction, Hpd.Part.TableName);
                SetLibraryVersion(transaction, 6005);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Adds primary keys to the data, dbconfig and parttag tables.
        /// </summary>
        private void UpgradeVersion_9008To9009()
        {
            using (var transaction = SqlHelper.BeginTransaction(_connection, IsolationLevel.Serializable))
            {
                DebugWrite_UpgradeStart(9009);
                SqlCommonDbUpgrades.AddPrimaryKeysToHpdDataAndHpdDbConfigAndHpdPartTag(transaction, Hpd);
                SetLibraryVersion(transaction, 9009);
                transaction.Commit();
            }
        }

        /// <summary>
        /// An error from adding the valid column is ignored, and the fill step runs either way.
        /// </summary>
        private void UpgradeVersion_9016To9017()
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(_connection, IsolationLevel.Serializable))
            {
                DebugWrite_UpgradeStart(9017);

                // update table
                try
                {
                    SqlUpdateHelper.AddNewBoolColumn(transaction, Hpd.Part.TableName, Hpd.Part.Valid.Column);
                }
                catch { }

                SqlUpdateHelper.FillValidColumn(transaction, Hpd.Part.TableName);

                SetLibraryVersion(transaction, 9017);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Makes type part of the partname primary key.
        /// </summary>
        private void UpgradeVersion_9017To9018()
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(_connection, IsolationLevel.Serializable))
            {
                DebugWrite_UpgradeStart(9018);

                SqlCommonDbUpgrades.AddTypeToPartNamePrimaryKey(transaction, Hpd);

                SetLibraryVersion(transaction, 9018);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Moves links from child ids to child name, variant, version and category. All links are
        /// first read together with their child part and its main name. Then the table is emptied
        /// and reshaped, and the rows are reinserted. Links whose child has no main=1 name fail the
        /// Where filter and are not restored.
        /// </summary>
        private void UpgradeVersion_9018To9019()
        {
            using (IDbTransaction transaction = SqlHelper.BeginTransaction(_connection, IsolationLevel.Serializable))
            {
                DebugWrite_UpgradeStart(9019);

                // get links from db
                var linkIdChildKey = new TableColumnKey(Hpd.Link.TableName, "id_child");
                List<SqlData> linkFields = new Select(Hpd.Link.AllColumns, Hpd.Part.Category, Hpd.Part.Version, Hpd.Part.Variant, Hpd.PartName.Name)
                {
                    From = Hpd.Link.TableName,
                    Join = new Join(Hpd.Part.TableName, linkIdChildKey, Hpd.Part.Id)
                                        .JoinTo(Hpd.PartName.TableName, Hpd.Part.Id, Hpd.PartName.IdPart, JoinType.NotSet),
                    Where = Hpd.PartName.Main == 1
                }.GetRows(transaction);

                // clear links table
                new Delete(Hpd.Link.TableName).Execute(transaction);

                // remove column "id_child" and uniq index for links table
                SqlUpdateHelper.DropIndex(transaction, Hpd.Link.TableName, "_child");
                SqlUpdateHelper.DropColumn(transaction, Hpd.Link.TableName, "id_child");

                // add new columns
                SqlUpdateHelper.AddNewUnicodeVarcharColumn(transaction, Hpd.Link.TableName, Hpd.Link.PartName.Column, 255, string.Empty, true);
                SqlUpdateHelper.AddNewUnicodeVarcharColumn(transaction, Hpd.Link.TableName, Hpd.Link.Variant.Column, 3, string.Empty, true);
                SqlUpdateHelper.AddNewIntColumn(transaction, Hpd.Link.TableName, Hpd.Link.Version.Column, false, false);
                SqlUpdateHelper.AddNewIntColumn(transaction, Hpd.Link.TableName, Hpd.Link.Category.Column, false, false);

                // restore links into db
                foreach (SqlData linkField in linkFields)
                {
                    int idParent = linkField[Hpd.Link.IdParent].SafeCastValue<int>() ?? -1;
                    int idChild = linkField[linkIdChildKey].SafeCastValue<int>() ?? -1;
                    string partCountName = linkField[Hpd.PartName.Name] as string ?? string.Empty;
                    int type = linkField[Hpd.Link.Type].SafeCastValue<int>() ?? -1;
                    CategoryType category = (CategoryType)(linkField[Hpd.Part.Category].SafeCastValue<int>() ?? 0);
                    int partVer = linkField[Hpd.Part.Version].SafeCastValue<int>() ?? -1;
                    double count = linkField[Hpd.Link.Count].SafeCastValue<double>() ?? 0.0;
                    int unit = linkField[Hpd.Link.Unit].SafeCastValue<int>() ?? -1;
                    string placement = (linkField[Hpd.Link.Placement] as string) ?? string.Empty;

                    // Rows without parent, child or type are dropped.
                    if (idParent == -1 || idChild == -1 || type == -1)
                    {
                        continue;
                    }

                    // Children in a Document-type category get variant "1" and the Document link
                    // category. Other children keep their own variant with the General category.
                    if (category == CategoryType.Document)
                    {
                        new Insert(Hpd.Link.TableName, new SqlData
                        {
                            {Hpd.Link.IdParent, idParent},
                            {Hpd.Link.PartName, partCountName},
                            {Hpd.Link.Variant, "1"},
                            {Hpd.Link.Version, partVer},
                            {Hpd.Link.Category, (int)LinkCategory.Document},
                            {Hpd.Link.Type, type},
                            {Hpd.Link.Unit, unit},
                            {Hpd.Link.Count, count},
                            {Hpd.Link.Placement, placement}
                        }).Execute(transaction);
                    }
                    else
                    {
                        var partVariant = linkField[Hpd.Part.Variant] as string ?? string.Empty;
                        new Insert(Hpd.Link.TableName, new SqlData
                        {
                            {Hpd.Link.IdParent, idParent},
                            {Hpd.Link.PartName, partCountName},
                            {Hpd.Link.Variant, partVariant},
                            {Hpd.Link.Version, partVer},
                            {Hpd.Link.Category, (int)LinkCategory.General},
                            {Hpd.Link.Type, type},
                            {Hpd.Link.Unit, unit},
                            {Hpd.Link.Count, count},
                            {Hpd.Link.Placement, placement}
                        }).Execute(transaction);
                    }
                }

                SetLibraryVersion(transaction, 9019);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Deletes user-defined properties no longer used by any value.
        /// </summary>
        private void UpgradeVersion_9019To9020()
        {
            using (var transaction = SqlHelper.BeginTransaction(_connection, IsolationLevel.Serializable))
            {
                DebugWrite_UpgradeStart(9020);
                RemoveUnusedCustomProperties(transaction);
                SetLibraryVersion(transaction, 9020);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Maps each part (uname, version) to its stored values of the requested FLEX_PROPERTY
        /// kinds. Property ids come from _PropertiesI only. An empty request or no matching cached
        /// property returns an empty dictionary without a query. A failed query or read throws
        /// LibraryProviderConnectionException.
        /// </summary>
        public Dictionary<GUIDVer, List<Property>> SelectParts(List<FLEX_PROPERTY> props)
        {
            Dictionary<GUIDVer, List<Property>> found = new Dictionary<GUIDVer, List<Property>>();
            if (props == null || props.Count <= 0 || _PropertiesI == null)
            {
                return found;
            }
            HashSet<FLEX_PROPERTY> searched = props.ToHashSet();

            StringBuilder sb = new StringBuilder();
            foreach (var pd in _PropertiesI)
            {
                if (searched.Contains(PropDefArray.Instance.GetFlexProperty(pd.Value)))
                {
                    sb.Append(pd.Key);
                    sb.Append(",");
                }
            }
            // Drops the trailing comma. Example: ids 3 and 7 give "3,7,", which becomes "3,7".
            if (sb.Length <= 0) return found;
            sb.Length = sb.Length - 1;

            if (!FillReader("SELECT uname,version,id_prop,numval0,numval1,strval,unit,vartype FROM propval " +
                            "JOIN part ON part.id = propval.id_part WHERE id_prop IN ({0})", sb.ToString()))
                throw new LibraryProviderConnectionException(string.Empty);

            try
            {
                while (_idr.Read())
                {
                    var guid = new GUIDVer(_idr.GetString(0), _idr.GetInt32(1));

                    List<Property> list;

                    if (!found.TryGetValue(guid, out list))
                    {
                        list = new List<Property>();
                        found.Add(guid, list);
                    }
                    PropDef val;

                    if (_PropertiesI.TryGetValue(_idr.GetInt32(2), out val))
                    {
                        ValueHolder vh = new ValueHolder(_idr.GetDouble(3), _idr.GetDouble(4), _idr.GetString(5), _idr.GetInt32(6), _idr.GetInt32(7));
                        Property p = new Property(val, vh);
                        list.Add(p);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new LibraryProviderConnectionException(string.Empty, ex);
            }
            CloseReader();
            return found;
        }

         /// <summary>
         /// Among non-enum property rows, groups by name and keeps the first row of each group
         /// after SqlDataComparer ordering; the rest are duplicates. If an ENUM_TABLE property
         /// shares a duplicate's name, that property's values are removed and the duplicate's
         /// values are moved to it. All duplicates are then deleted at once.
         /// </summary>
         internal static void CheckPropertyDuplicates(IDbTransaction trans, Constants.Hpd database)
        {
            var duplicates = new Select {From = database.Property.TableName}
                .GetRows(trans)
                .Where(pr => !((PROP_TYPE) (int) pr[database.Property.PropType]).HasFlag(PROP_TYPE.ENUM))
                .GroupBy(pr => pr[database.Property.Name])
                .SelectMany(g => g.OrderBy(new SqlDataComparer(database)).Skip(1))
                .ToArray();
            if (duplicates.Length == 0)
            {
                return;
            }

            duplicates.ForEach(deletedProp =>
            {
                var prop = new Select
                {
                    From = database.Property.TableName,
                    Where = (database.Property.Name == deletedProp[database.Property.Name]) &
                            (database.Property.PropType == (int) PROP_TYPE.ENUM_TABLE)
                }.GetRows(trans).OrderBy(new SqlDataComparer(database)).FirstOrDefault();
                if (prop != null)
                {
                    // Values already stored under the ENUM_TABLE property are deleted first, so
                    // only the moved values remain there.
                    new Delete(database.Propval.TableName)
                    {
                        Where = database.Propval.IdProp == prop[database.Property.Id]
                    }.Execute(trans);
                    var data = new SqlData {{database.Propval.IdProp, prop[database.Property.Id]}};
                    new Update(database.Propval.TableName, data)
                    {
                        Where = database.Propval.IdProp == deletedProp[database.Property.Id]
                    }.Execute(trans);
                }
            });

            // The Where is built as an OR of id conditions, one per duplicate. The early return
            // guarantees at least one.
            var del = new Delete(database.Property.TableName);
            duplicates.ForEach(dup => del.Where |= database.Property.Id == dup[database.Property.Id]);
            del.Execute(trans);
        }

        /// <summary>
        /// Runs the correction over all stored properties, with the upgrade form for progress and
        /// the upgrade log for messages.
        /// </summary>
        internal void CorrectPropertyDefinitions(IDbTransaction transaction)
        {
            CorrectPropertyDefinitions(transaction, GetAllProperties(transaction), Hpd, _upgradForm, s => DebugWrite_Upgrade(s));
        }

        /// <summary>
        /// System definitions with the ENUM_TABLE flag or bit 64 are indexed by name. Every stored
        /// property with the same name but a differing definition gets the system type and unit
        /// class, updated by name. Progress advances only for updated properties, and progressForm
        /// may be null.
        /// </summary>
        internal static void CorrectPropertyDefinitions(IDbTransaction transaction, List<PropDef> properties, Hpd database, UpgradeLibraryForm progressForm, Action<string> debugWrite)
        {
            var systemPropDefs = PropDefArray.Instance.GetSystemPropDefs()
                .Select(pd => (PropID)pd)
                .Where(pid => pid.Type.HasFlag(PROP_TYPE.ENUM_TABLE) || pid.Type.HasFlag((PROP_TYPE) 64))
                .ToDictionary(p => p.Name, p => p);

            int prog = 0;
            if (progressForm != null)
            {
                progressForm.SetMaximum(properties.Count);
            }
            foreach (PropDef prop in properties)
            {
                PropID sprop;
                if (prop != null && !prop.Name.IsNullOrEmpty() && systemPropDefs.TryGetValue(prop.Name, out sprop) && prop != sprop)
                {
                    debugWrite.Invoke("updating property '{0}'".FormatMe(sprop.Name));
                    var data = new SqlData {{database.Property.PropType, (object) ((int) sprop.Type)}, {database.Property.UnitClass, (object) ((int) sprop.Class)}};
                    new Update(database.Property.TableName, data){Where = (database.Property.Name == prop.Name)}.Execute(transaction);
                    if (progressForm != null)
                    {
                        progressForm.SetProgressValue(++prog);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the ids of the material-name and pattern-name properties and strips "-" from their
        /// text values in SQL. Example: "AB-12-X" becomes "AB12X".
        /// </summary>
        internal static void ChangePatternMaterialStrval(IDbTransaction transaction, Constants.Hpd database)
        {
            var ids = new Select(database.Property.Id)
            {
                From = database.Property.TableName,
                Where = SqlHelperExtensions.ToSqlExpression((PropDef)FLEX_PROPERTY.MATERIAL_NAME, database) | SqlHelperExtensions.ToSqlExpression((PropDef)FLEX_PROPERTY.PATTERN_NAME, database)
            }.GetRows(transaction).Select(r => r[database.Property.Id].SafeCastValue<int>());
            var expr = ids.Where(id => id.HasValue).Select(id => id.Value).ToArray()
                .Select(id => database.Propval.IdProp == SqlExpr.Value(id))
                .AggregateSafe<SqlExpr>((a, b) => a | b);
            var values = new SqlData {{ database.Propval.StrVal, SqlFunction.Replace(database.Propval.StrVal, "-", "")}};
            new Update(database.Propval.TableName, values){Where = expr}.Execute(transaction);
        }
    }
}
