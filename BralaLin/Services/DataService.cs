/*
 * Takes compressed sales uploads and writes them into a SQL Server point-of-sale database, and
 * checks or prepares that database for an empresa. SaveUploadDataAsync decodes the Base64 payload,
 * decompresses it, deserializes the JSON into a dataset and adds bookkeeping columns. It then
 * prefixes table and column names, bulk-inserts each table and calls UpdateInsertedRowsAsync,
 * which swaps the new status-0 rows in for the old status-1 rows, before recording the sales date
 * with a MERGE. The upload path builds its connections from the per-request context service.
 * IsThisAValidEmpresa drives CheckDatabaseExists, RestoreBdAsync, CreateBDPdvVentasAsync and
 * CheckDatabaseSchemaAsync, which use the configured connection string, mostly against master.
 * Failures in the database and file steps are logged and returned as false or as an error
 * response.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Serilog.Context;
using SevenZip;
using BralaLin.Interfaces;
using BralaLin.Models;
using RalsaRo;
using RalsaRo.Interfaces;
using System.Data;
using System.Diagnostics;
using System.Reflection;

namespace BralaLin.Services
{
    public class DataService : IDataService
    {
        private readonly ILogger<DataService> _logger;
        /// <summary>
        /// Supplies the master-database connection string and the Empresas, PdvDbName and
        /// RootDataPath settings used by the setup methods.
        /// </summary>
        private readonly IConfiguration _configuration;
        private readonly PublicVariables _publicVariables;
        /// <summary>
        /// Supplies per-request values for log lines (path, session guid, client ip, method, user),
        /// plus the connection string and database name that the upload helpers connect to.
        /// </summary>
        private readonly IContextService _contextService;

        public DataService(ILogger<DataService> logger, IConfiguration configuration, PublicVariables publicVariables, IContextService contextService)
        {
            _logger = logger;
            _configuration = configuration;
            _publicVariables = publicVariables;
            _contextService = contextService;
        }

        public async Task<UploadDataResponsev2> SaveUploadDataAsync(UploadDatav2 datav2)
        {
            // Read once and passed to every helper, so each log entry of one upload carries the
            // same session id, ip, method, path and user.
            var path = _contextService.Path;
            var guid = _contextService.Guid;
            var ip = _contextService.Ip;
            var method = _contextService.Method;
            var user = _contextService.User;

            // Declared outside the try so the catch can log them; they stay 0 when decoding or
            // deserialization fails before they are set.
            var client = 0;
            var site = 0;

            var stw = new Stopwatch();
            stw.Start();

            try
            {
                // Only an upload with status "200" and non-null Data is processed; any other input
                // skips this block and gets the generic error response at the end.
                if (datav2.Status == "200" && datav2.Data != null)
                {

                    //convertir el dataset comprimido a bytes
                    byte[] newBytes = Convert.FromBase64String(datav2.Data);

                    //descomprimir bytes a string
                    string strDSetDec = await SubsFuncsGeneric.DecompressStringV2Async(newBytes);

                    // Size is the decoded byte count, still compressed, not the length of the
                    // JSON; for example, a 16-character Base64 payload without padding gives 12
                    // bytes.
                    var size = newBytes.Length;

                    //deserializar a un objeto StatsResponse
                    StatsResponse stats = JsonConvert.DeserializeObject<StatsResponse>(strDSetDec, new JsonSerializerSettings
                    {
                        FloatParseHandling = FloatParseHandling.Decimal,
                        NullValueHandling = NullValueHandling.Include
                    })!;

                    client = stats.Client;
                    site = stats.Site;
                    var salesdate = stats.SalesDate;
                    // Now is an int copied into each dated row's now column;
                    // UpdateInsertedRowsAsync clears older now flags only when it is 1.
                    var now = stats.Now;
                    var data = stats.Data;

                    // A null table collection ends the upload with status "500", while the log
                    // line records 100. A non-null collection with zero tables carries on and
                    // returns "202" with Reports 0.
                    if (data.Tables == null)
                    {
                        var emptyResponse = new UploadDataResponsev2
                        {
                            Status = "500",
                            Msg = "Empty sales data",
                            Sucess = false,
                            SalesDate = stats.SalesDate.ToString("yyyyMMdd"),
                            Size = size,
                            SiteName = stats.SiteName,
                            Guid = guid,
                            Reports = 0
                        };

                        using (LogContext.PushProperty("Uploads", true))
                        {
                            _logger.LogWarning("SessionID: {Guid} {ClientIp} {StatusCode} {RequestMethod} {RequestPath} User: {UserName} - Empty sales data {Client} {Site}", guid, ip, 100, method, path, user, client, site);
                        }
                        stw.Stop();
                        return emptyResponse;
                    }

                    // First pass: every qualifying table gets its bookkeeping columns before
                    // anything is written; the second pass below renames the tables and writes
                    // them.
                    foreach (DataTable? dt in data.Tables)
                    {
                        // Null or empty tables are skipped in both passes, so the rows they
                        // already have in the database keep their status and are neither deleted
                        // nor replaced.
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            // Only tables whose names start with "pdv" or equal "salestotals" are
                            // stored; the others are ignored but still counted in Reports.
                            if ((dt.TableName.StartsWith("pdv") || dt.TableName == "salestotals"))
                            {
                                // Status 0 marks the freshly inserted rows;
                                // UpdateInsertedRowsAsync later deletes the previous status-1 rows
                                // and promotes these rows to 1.
                                DataColumn col = new DataColumn("status", typeof(int))
                                {
                                    DefaultValue = 0
                                };
                                dt.Columns.Add(col);
                                dt.Columns["status"].SetOrdinal(0);

                                // Dated tables (names containing "cta", "cdx" or "pag", or
                                // starting with "sales") also carry the upload's now value, sales
                                // date and day of week; the later delete and promote steps filter
                                // on these.
                                if (dt.TableName.Contains("cta") || dt.TableName.Contains("cdx") || dt.TableName.Contains("pag") || dt.TableName.StartsWith("sales"))
                                {
                                    col = new DataColumn("now", typeof(int))
                                    {
                                        DefaultValue = now
                                    };
                                    dt.Columns.Add(col);
                                    dt.Columns["now"].SetOrdinal(1);

                                    col = new DataColumn("fechaventa", typeof(DateTime))
                                    {
                                        DefaultValue = salesdate
                                    };
                                    dt.Columns.Add(col);
                                    // Each SetOrdinal shifts the columns after it. Starting from
                                    // [status, a, b], placing now at 1 gives [status, now, a, b],
                                    // and placing fechaventa at 0 gives [fechaventa, status, now,
                                    // a, b]. Placing dayofweek at 1 below ends with [fechaventa,
                                    // dayofweek, status, now, a, b]. Bulk copy maps columns by
                                    // name, so this order does not bind them to the destination.
                                    dt.Columns["fechaventa"].SetOrdinal(0);

                                    col = new DataColumn("dayofweek", typeof(int))
                                    {
                                        DefaultValue = salesdate.DayOfWeek
                                    };
                                    dt.Columns.Add(col);
                                    dt.Columns["dayofweek"].SetOrdinal(1);
                                }
                            }
                        }
                    }

                    foreach (DataTable? dt in data.Tables)
                    {
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            if ((dt.TableName.StartsWith("pdv") || dt.TableName == "salestotals"))
                            {
                                // Underscores are dropped before the table name becomes the column
                                // prefix: "pdv_cta" becomes "pdvcta", and its column "now" becomes
                                // "pdvcta_now" in the next step. The renamed table is also the
                                // bulk-copy destination.
                                dt.TableName = dt.TableName.Replace("_", "");

                                foreach (DataColumn col in dt.Columns)
                                {
                                    // Every column gets the prefix, the added status, now,
                                    // fechaventa and dayofweek included, which matches the
                                    // tableName + "_" column names that UpdateInsertedRowsAsync
                                    // builds.
                                    col.ColumnName = dt.TableName + "_" + col.ColumnName;
                                }

                                var res = await BulkInsertAsync(dt, guid, ip, method, path, user);

                                // Rows are swapped in only when the bulk copy succeeded; on
                                // failure this call leaves the previous status-1 rows as they
                                // were.
                                if (res)
                                {
                                    // Non-dated tables pass null, so their delete and promote
                                    // steps cover the whole table instead of one sales date.
                                    DateTime? pSalesdate = null;
                                    if (dt.TableName.Contains("cta") || dt.TableName.Contains("cdx") || dt.TableName.Contains("pag") || dt.TableName.StartsWith("sales"))
                                        pSalesdate = salesdate;
                                    await UpdateInsertedRowsAsync(dt.TableName, pSalesdate, now, guid, ip, method, path, user);
                                }
                            }
                        }
                    }

                    // The sales-date record is written after all tables, whatever each insert
                    // returned; a failure inside it is only logged and does not change the "202"
                    // response.
                    await SaveJsonDataAsync(strDSetDec, salesdate, guid, ip, method, path, user);

                    // Reports counts every table in the dataset, including those skipped for being
                    // empty or for not matching the name filter.
                    var response = new UploadDataResponsev2
                    {
                        Status = "202",
                        Msg = "Procesados - " + salesdate.ToString("yyyy-MM-dd"),
                        Sucess = true,
                        SalesDate = stats.SalesDate.ToString("yyyyMMdd"),
                        Size = size,
                        SiteName = stats.SiteName,
                        Guid = guid,
                        Reports = stats.Data.Tables.Count
                    };

                    stw.Stop();

                    return response;
                }
            }
            catch (Exception ex)
            {
                stw.Stop();
                // Logs status 500 with whatever client and site were read so far, then falls
                // through to the error response.
                _logger.LogError(ex, "SessionID: {Guid} {ClientIp} {StatusCode} {RequestMethod} {RequestPath} User: {UserName} - CreateUpdateUploadAsync // {Client}  {Site}", guid, ip, 500, method, path, user, client, site);
            }

            // Carries a fixed SalesDate, leaves Size and SiteName unset and reports 0 tables.
            var errorResponse = new UploadDataResponsev2
            {
                Status = "500",
                Msg = "Error",
                Sucess = false,
                SalesDate = "20010101",
                Guid = guid,
                Reports = 0
            };

            stw.Stop();

            return errorResponse;
        }

        /// <summary>
        /// Accepts only ASCII letters, digits and underscores, because table names are spliced into
        /// SQL text and cannot be parameters; an empty name passes, since All is true on an empty
        /// sequence.
        /// </summary>
        private static bool IsSafeTableName(string name)
        {
            return name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');
        }

        /// <summary>
        /// Bulk-copies all rows of dt into the table of the same name in the pdv database. Returns
        /// true once the write completes, and false with a log entry on any failure.
        /// </summary>
        private async Task<bool> BulkInsertAsync(DataTable dt, string guid, string ip, string method, string path, string user)
        {
            try
            {
                var tableName = dt.TableName;

                // Trailing semicolons are trimmed and exactly one added, so "Server=s;;" becomes
                // "Server=s;Database=" plus PdvDbName. A null MsSqlConn leaves only ";" in front
                // of the database clause.
                var connectionString = _contextService.MsSqlConn?.TrimEnd(';') + ";";
                var database = _contextService.PdvDbName;

                connectionString += "Database=" + database;

                var sqlConn = new SqlConnection(connectionString);
                try
                {
                    await sqlConn.OpenAsync().ConfigureAwait(false);


                    using (var bulkCopy = new SqlBulkCopy(sqlConn))
                    {
                        bulkCopy.DestinationTableName = tableName;

                        foreach (DataColumn col in dt.Columns)
                        {
                            // Mapping by name lets the destination columns sit in any order, but
                            // each prefixed column of dt must exist in the destination table or
                            // the write fails.
                            bulkCopy.ColumnMappings.Add(col.ColumnName, col.ColumnName);
                        }

                        await bulkCopy.WriteToServerAsync(dt).ConfigureAwait(false);

                        return true;
                    }
                }
                finally
                {
                    // Disposing closes the connection whether the copy returned or threw.
                    if (sqlConn != null) await sqlConn.DisposeAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SessionID: {Guid} {ClientIp} {StatusCode} {RequestMethod} {RequestPath} User: {UserName} - BulkInsertAsync // Datatable: {DataTable}", guid, ip, 500, method, path, user, dt.TableName);

                return false;
            }
        }

        /// <summary>
        /// Moves rows from one now value to another within one status; with now 0, nowAnt 1 and
        /// status 1, every status-1 row flagged 1 is set to 0. Tables starting with "sales" use
        /// unprefixed column names here. Returns true once the statement ran, however many rows it
        /// touched.
        /// </summary>
        private async Task<bool> SetNowRowsAsync(string tableName, int now, int nowAnt, int status, string guid, string ip, string method, string path, string user)
        {
            var res = false;

            try
            {
                // The name is checked before being spliced into SQL; a rejected name throws into
                // the catch below and the method returns false.
                if (!IsSafeTableName(tableName))
                    throw new ArgumentException("Invalid table name", nameof(tableName));

                var columnPrefix = tableName + "_";

                if (tableName.StartsWith("sales"))
                {
                    columnPrefix = string.Empty;
                }

                // For "pdvcta" this reads "UPDATE pdvcta SET pdvcta_now = @now WHERE pdvcta_now =
                // @nowAnt AND pdvcta_status = @status;".
                var query = $"UPDATE {tableName} SET {columnPrefix}now = @now WHERE {columnPrefix}now = @nowAnt AND {columnPrefix}status = @status;";

                var connectionString = _contextService.MsSqlConn?.TrimEnd(';') + ";";
                var database = _contextService.PdvDbName;

                connectionString += "Database=" + database;

                var connection = new SqlConnection(connectionString);
                var command = new SqlCommand(query, connection);
                try
                {
                    command.Parameters.Clear();
                    command.CommandType = CommandType.Text;
                    command.Parameters.Add("@now", SqlDbType.Int);
                    command.Parameters["@now"].Value = now;
                    command.Parameters.Add("@nowAnt", SqlDbType.Int);
                    command.Parameters["@nowAnt"].Value = nowAnt;
                    command.Parameters.Add("@status", SqlDbType.Int);
                    command.Parameters["@status"].Value = status;

                    await connection.OpenAsync();
                    await command.ExecuteNonQueryAsync();
                    await connection.CloseAsync();

                    res = true;
                }
                finally
                {
                    if (command != null) await command.DisposeAsync();
                    if (connection != null) await connection.DisposeAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SessionID: {Guid} {ClientIp} {StatusCode} {RequestMethod} {RequestPath} User: {UserName} - {Message} // Datatable: {DataTable} {Now} {Status}", guid, ip, 500, method, path, user, "SetNowRowsAsync", tableName, now, status);

                res = false;
            }

            return res;
        }

        /// <summary>
        /// Builds one batch that replaces a table's previous rows with the rows just inserted, then
        /// runs it as a single command. Returns true once the batch ran, and false with a log entry
        /// on any error.
        /// </summary>
        private async Task<bool> UpdateInsertedRowsAsync(string tableName, DateTime? salesdate, int now, string guid, string ip, string method, string path, string user)
        {
            try
            {
                if (!IsSafeTableName(tableName))
                    throw new ArgumentException("Invalid table name", nameof(tableName));

                var columnPrefix = tableName + "_";

                var query = string.Empty;

                // When this upload is the current one (now 1), old status-1 rows lose their now
                // flag first, before any row is deleted or promoted.
                if (tableName.Contains("cta") || tableName.Contains("cdx") || tableName.Contains("pag") || tableName.StartsWith("sales"))
                {
                    //UPDATE SOLO SI NOW=1
                    if (now == 1)
                        query += $"UPDATE {tableName} SET {columnPrefix}now = 0 WHERE {columnPrefix}now = 1 AND {columnPrefix}status = 1;";
                }

                // Previous rows (status 1) are deleted; for dated tables only those of this sales
                // date are removed, so the rows of other dates stay.
                query += $"DELETE FROM {tableName} WHERE {columnPrefix}status = 1";

                if (tableName.Contains("cta") || tableName.Contains("cdx") || tableName.Contains("pag") || tableName.StartsWith("sales"))
                {
                    // A missing sales date is only logged; the statement is still built with the
                    // @salesdate filter.
                    if (!salesdate.HasValue)
                    {
                        _logger.LogError($"Error in salesdate_1 {salesdate}");
                    }

                    query += " AND " + columnPrefix + "fechaventa = @salesdate;";
                }
                else
                {
                    // For a non-dated table such as "pdvplu" the whole batch is "DELETE FROM
                    // pdvplu WHERE pdvplu_status = 1;UPDATE pdvplu SET pdvplu_status = 1 WHERE
                    // pdvplu_status = 0;".
                    query += ";";
                }

                // New rows (status 0, from the column default set at upload) are promoted to 1;
                // for dated tables only those of this sales date.
                query += $"UPDATE {tableName} SET {columnPrefix}status = 1 WHERE {columnPrefix}status = 0";

                if (tableName.Contains("cta") || tableName.Contains("cdx") || tableName.Contains("pag") || tableName.StartsWith("sales"))
                {
                    if (!salesdate.HasValue)
                    {
                        _logger.LogError($"Error in salesdate_2 {salesdate}");
                    }

                    query += " AND " + columnPrefix + "fechaventa = @salesdate;";
                }
                else
                {
                    query += ";";
                }

                //UPDATE SOLO SI NOW=1 y no es dia de la venta
                if (tableName.Contains("cta") || tableName.Contains("cdx") || tableName.Contains("pag") || tableName.StartsWith("sales"))
                {
                    if (!salesdate.HasValue)
                    {
                        _logger.LogError($"Error in salesdate_3 {salesdate}");
                    }

                    // Promoted rows lose now again when their sales date is more than a day before
                    // the server time. At 10:00 the limit is yesterday at 10:00, so rows dated
                    // today at midnight keep now 1 while rows dated yesterday at midnight are
                    // cleared.
                    if (now == 1)
                        query += $"UPDATE {tableName} SET {columnPrefix}now = 0 WHERE {columnPrefix}now = 1 AND {columnPrefix}status = 1 AND {columnPrefix}fechaventa < DATEADD(day, -1, GETDATE());";
                }


                var connectionString = _contextService.MsSqlConn?.TrimEnd(';') + ";";
                var database = _contextService.PdvDbName;

                connectionString += "Database=" + database;

                var connection = new SqlConnection(connectionString);
                var command = new SqlCommand(query, connection);
                try
                {
                    command.Parameters.Clear();
                    command.CommandType = CommandType.Text;

                    // The @salesdate parameter is added only for dated tables, the only case whose
                    // statements reference it.
                    if (tableName.Contains("cta") || tableName.Contains("cdx") || tableName.Contains("pag") || tableName.StartsWith("sales"))
                    {
                        command.Parameters.Add("@salesdate", SqlDbType.DateTime2);
                        command.Parameters["@salesdate"].Value = salesdate;
                    }

                    // All statements go in one ExecuteNonQuery call, in the order built: clear old
                    // now flags, delete old rows, promote new rows, clear stale now flags.
                    await connection.OpenAsync();
                    await command.ExecuteNonQueryAsync();
                    await connection.CloseAsync();

                    return true;
                }
                finally
                {
                    if (command != null) await command.DisposeAsync();
                    if (connection != null) await connection.DisposeAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SessionID: {Guid} {ClientIp} {StatusCode} {RequestMethod} {RequestPath} User: {UserName} - UpdateInsertedRowsAsync // Datatable: {DataTable}", guid, ip, 500, method, path, user, tableName);
                return false;
            }
        }

        /// <summary>
        /// Deletes every row of tableName whose status equals the given value; with status 0 it
        /// removes rows still waiting to be promoted. Tables starting with "sales" use unprefixed
        /// columns. Returns false, with a log entry, on any error.
        /// </summary>
        private async Task<bool> DeleteStatusRowsAsync(string tableName, int status, string guid, string ip, string method, string path, string user)
        {
            try
            {
                if (!IsSafeTableName(tableName))
                    throw new ArgumentException("Invalid table name", nameof(tableName));

                var columnPrefix = tableName + "_";

                if (tableName.StartsWith("sales"))
                {
                    columnPrefix = string.Empty;
                }

                // For "pdvcta" this reads "DELETE FROM pdvcta WHERE pdvcta_status = @status;".
                var query = $"DELETE FROM {tableName} WHERE {columnPrefix}status = @status;";

                var connectionString = _contextService.MsSqlConn?.TrimEnd(';') + ";";
                var database = _contextService.PdvDbName;

                connectionString += "Database=" + database;
                var connection = new SqlConnection(connectionString);
                var command = new SqlCommand(query, connection);
                try
                {
                    command.Parameters.Clear();
                    command.CommandType = CommandType.Text;
                    command.Parameters.Add("@status", SqlDbType.Int);
                    command.Parameters["@status"].Value = status;

                    await connection.OpenAsync();
                    await command.ExecuteNonQueryAsync();
                    await connection.CloseAsync();
                    return true;
                }
                finally
                {
                    if (command != null) await command.DisposeAsync();
                    if (connection != null) await connection.DisposeAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SessionID: {Guid} {ClientIp} {StatusCode} {RequestMethod} {RequestPath} User: {UserName} - DeleteStatusRowsAsync // Datatable: {DataTable} {Status}", guid, ip, 500, method, path, user, tableName, status);
                return false;
            }
        }

        /// <summary>
        /// Upserts one row per sales date into the data table: an existing row for the date gets
        /// data_lastupdatedon refreshed, otherwise a row is inserted with both timestamps set to
        /// now. Errors are logged and swallowed, so the caller never sees a failure.
        /// </summary>
        private async Task SaveJsonDataAsync(string json, DateTime salesdate, string guid, string ip, string method, string path, string user)
        {
            try
            {
                // Matching on data_salesdate keeps a single row per date however many uploads
                // arrive for it.
                var query = "MERGE INTO data AS target " +
                            "USING (SELECT @data_salesdate AS data_salesdate) AS source " +
                            "ON target.data_salesdate = source.data_salesdate " +
                            "WHEN MATCHED THEN " +
                            "    UPDATE SET " +
                            "        target.data_lastupdatedon = CURRENT_TIMESTAMP " +
                            "WHEN NOT MATCHED THEN " +
                            "    INSERT (data_salesdate, data_createdon, data_lastupdatedon) " +
                            "    VALUES (source.data_salesdate, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP);";


                var connectionString = _contextService.MsSqlConn?.TrimEnd(';') + ";";
                var database = _contextService.PdvDbName;

                connectionString += "Database=" + database;
                var connection = new SqlConnection(connectionString);
                var command = new SqlCommand(query, connection);
                try
                {
                    command.Parameters.Clear();
                    command.CommandType = CommandType.Text;
                    command.Parameters.Add("@data_salesdate", SqlDbType.DateTime2);
                    command.Parameters["@data_salesdate"].Value = salesdate;

                    await connection.OpenAsync();
                    await command.ExecuteNonQueryAsync();
                    await connection.CloseAsync();
                }
                finally
                {
                    if (command != null) await command.DisposeAsync();
                    if (connection != null) await connection.DisposeAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SessionID: {Guid} {ClientIp} {StatusCode} {RequestMethod} {RequestPath} User: {UserName} - SaveJsonDataAsync ", guid, ip, 500, method, path, user);
            }
        }

        /// <summary>
        /// Connects to master with the configured connection string rather than the per-request
        /// one, and reports whether sysdatabases has a row with the given name. Any exception, an
        /// unreachable server included, gives false.
        /// </summary>
        public async Task<bool> CheckDatabaseExists(string database)
        {
            bool bRet;

            try
            {
                var connectionString = _configuration["ConnectionStrings:MSSqlConnection"]?.TrimEnd(';') + ";";
                connectionString += "Database=master";

                using var conn = new SqlConnection(connectionString);
                conn.Open();

                using var sqlCommand = new SqlCommand("SELECT * FROM master.dbo.sysdatabases WHERE name=@database", conn);
                sqlCommand.Parameters.AddWithValue("@database", database);

                using var reader = await sqlCommand.ExecuteReaderAsync();

                // HasRows only tells whether at least one row came back; no row is read.
                bRet = reader.HasRows;

                conn.Close();
            }
            catch (Exception ex)
            {
                bRet = false;
                _logger.LogCritical(ex, "CheckDatabaseExists");
            }

            return bRet;
        }

        /// <summary>
        /// Expects an archive named after the database, e.g. "BDPdv_Ventas.7z", in the application
        /// directory, which must yield "BDPdv_Ventas.bak" in extractPath. It restores with the data
        /// and log files placed beside it, removes the .bak, and returns true only if the database
        /// then exists.
        /// </summary>
        public async Task<bool> RestoreBdAsync(string pdvDbName, string extractPath)
        {
            var bRet = false;

            try
            {
                // Ruta del archivo comprimido
                string compressedFilePath = Path.Combine(AppContext.BaseDirectory, pdvDbName + ".7z");


                string bakPath = Path.Combine(extractPath, pdvDbName + ".bak");
                string mdfPath = Path.Combine(extractPath, pdvDbName + "_Data.mdf");
                string ldfPath = Path.Combine(extractPath, pdvDbName + "_Log.ldf");

                try
                {
                    // Any .bak already in extractPath is removed before extraction; errors from
                    // the delete are ignored so they cannot stop the restore.
                    File.Delete(bakPath);
                }
                catch
                {
                }

                await Extract7zFile(compressedFilePath, extractPath);

                if (await RestoreDatabase(pdvDbName, bakPath, mdfPath, ldfPath))
                {
                    try
                    {
                        File.Delete(bakPath);
                    }
                    catch
                    {
                    }

                    // A successful RESTORE is confirmed by looking the database up again.
                    bRet = await CheckDatabaseExists(pdvDbName);
                }

                if (!bRet)
                {
                    _logger.LogCritical("Can't restore {pdvDbName}, check your setup.", pdvDbName);
                }
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "RestoreBdAsync");
            }

            return bRet;
        }

        private static async Task Extract7zFile(string compressedFilePath, string extractPath)
        {
            // Chooses the native library by process bitness from a subfolder next to the executing
            // assembly; in a 64-bit process the path ends in "x64/7za.dll".
            SevenZipBase.SetLibraryPath(
                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", Environment.Is64BitProcess ? "x64" : "x86", "7za.dll"));
            using SevenZipExtractor extractor = new SevenZipExtractor(compressedFilePath);
            await extractor.ExtractArchiveAsync(extractPath);
        }

        /// <summary>
        /// Reads the backup's logical file names, then restores into pdvDbName with REPLACE,
        /// overwriting any database of that name, and with MOVE clauses placing the data and log
        /// files at mdfPath and ldfPath. Returns false when the names cannot be read or the RESTORE
        /// fails.
        /// </summary>
        private async Task<bool> RestoreDatabase(string pdvDbName, string bakPath, string mdfPath, string ldfPath)
        {
            var bRet = false;

            var connectionString = _configuration["ConnectionStrings:MSSqlConnection"]?.TrimEnd(';') + ";";
            connectionString += "Database=master";

            var logicalNames = await GetLogicalFileNames(bakPath);

            if (string.IsNullOrEmpty(logicalNames))
            {
                return bRet;
            }

            if (!logicalNames.Contains(';'))
            {
                return bRet;
            }

            // A result such as "Ventas_Data;Ventas_Log" splits into the data name at index 0 and
            // the log name at index 1.
            var dataLogicalName =
                logicalNames.Split(';')[0];
            var logLogicalName =
                logicalNames.Split(';')[1];

            var restoreQuery =
                @"RESTORE DATABASE @pdvDbName
FROM DISK = @bakPath
WITH MOVE @dataLogicalName TO @mdfPath,
     MOVE @logLogicalName TO @ldfPath,
     REPLACE";

            try
            {
                using var connection = new SqlConnection(connectionString);
                var sqlCommand = new SqlCommand(restoreQuery, connection);
                sqlCommand.Parameters.AddWithValue("@pdvDbName", pdvDbName);
                sqlCommand.Parameters.AddWithValue("@bakPath", bakPath);
                sqlCommand.Parameters.AddWithValue("@dataLogicalName", dataLogicalName);
                sqlCommand.Parameters.AddWithValue("@mdfPath", mdfPath);
                sqlCommand.Parameters.AddWithValue("@logLogicalName", logLogicalName);
                sqlCommand.Parameters.AddWithValue("@ldfPath", ldfPath);
                connection.Open();
                await sqlCommand.ExecuteNonQueryAsync();

                bRet = true;
            }
            catch (Exception ex)
            {
                bRet = false;
                _logger.LogCritical(ex, "RestoreDatabase");
            }

            return bRet;
        }

        /// <summary>
        /// RESTORE FILELISTONLY lists one row per file in the backup. The method keeps the
        /// LogicalName of the Type "D" (data) row and of the Type "L" (log) row; when several rows
        /// share a type the last one wins. A missing type leaves its half empty, e.g.
        /// ";Ventas_Log". Any error returns null.
        /// </summary>
        private async Task<string?> GetLogicalFileNames(string backupFilePath)
        {
            var data = string.Empty;
            var log = string.Empty;

            var connectionString = _configuration["ConnectionStrings:MSSqlConnection"]?.TrimEnd(';') + ";";
            connectionString += "Database=master";

            var restoreQuery = "RESTORE FILELISTONLY FROM DISK = @backupFilePath";

            try
            {
                using var connection = new SqlConnection(connectionString);
                var sqlCommand = new SqlCommand(restoreQuery, connection);
                sqlCommand.Parameters.AddWithValue("@backupFilePath", backupFilePath);
                connection.Open();

                using var reader = await sqlCommand.ExecuteReaderAsync();
                while (reader.Read())
                {
                    if ((string)reader["Type"] == "D")
                    {
                        data = (string)reader["LogicalName"];
                    }

                    if ((string)reader["Type"] == "L")
                    {
                        log = (string)reader["LogicalName"];
                    }
                }

                return data + ";" + log;
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "GetLogicalFileNames");
            }

            return null;
        }

        /// <summary>
        /// Runs the BDPdvVentas.sql script and then the BDPdvVentasData.sql script from the
        /// application directory, each as one command text on a master connection. Returns true
        /// after both ran, and false when the file check fails or anything throws.
        /// </summary>
        public async Task<bool> CreateBDPdvVentasAsync()
        {
            var bRet = false;

            try
            {
                var connectionString = _configuration["ConnectionStrings:MSSqlConnection"]?.TrimEnd(';') + ";";
                connectionString += "Database=master";

                if (File.Exists(Path.Combine(AppContext.BaseDirectory, "BDPdvVentas.sql")) || File.Exists(Path.Combine(AppContext.BaseDirectory, "BdPdvVentasData.sql")))
                {
                    var sqlScript = await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "BDPdvVentas.sql"));
                    var data = await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "BDPdvVentasData.sql"));

                    using var connection = new SqlConnection(connectionString);
                    using var cmd = new SqlCommand();
                    cmd.Connection = connection;
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandText = sqlScript;

                    connection.Open();
                    cmd.ExecuteNonQuery();

                    // The data script runs on the same open connection after the schema script, so
                    // it can rely on the objects the first script created.
                    cmd.CommandText = data;
                    cmd.ExecuteNonQuery();
                    connection.Close();

                    bRet = true;
                }
            }
            catch (Exception ex)
            {
                bRet = false;
                _logger.LogCritical(ex, "CreateBDPdvVentasAsync");
            }

            return bRet;
        }

        /// <summary>
        /// Connects to the configured PdvDbName (default "BDPdv_Ventas") and creates view vwPlu
        /// when INFORMATION_SCHEMA lists no view with that name. Returns true when the view existed
        /// or was created.
        /// </summary>
        public async Task<bool> CheckDatabaseSchemaAsync()
        {
            bool bRet;

            try
            {
                var baseConnection = _configuration["ConnectionStrings:MSSqlConnection"]?.TrimEnd(';') + ";";
                var database = _configuration["PdvDbName"] ?? "BDPdv_Ventas";

                var connectionString = baseConnection + "Database=" + database;

                var viewName = "vwPlu";

                using var connection = new SqlConnection(connectionString);
                connection.Open();

                // Verificar si existe la vista vwPlu
                using var checkViewCmd = new SqlCommand(
                    "SELECT COUNT(*) FROM INFORMATION_SCHEMA.VIEWS WHERE TABLE_NAME = @ViewName", connection);

                checkViewCmd.Parameters.AddWithValue("@ViewName", viewName);
                // COUNT(*) comes back as an int, which the cast unboxes.
                var viewExists = (int)checkViewCmd.ExecuteScalar() > 0;

                if (!viewExists)
                {
                    // Exposes pdvplu columns under short a-prefixed aliases with the pdvtbt
                    // description joined on its key; the LEFT join keeps items that have no
                    // matching pdvtbt row, with aTabDes null. TOP (100) PERCENT is what lets SQL
                    // Server accept ORDER BY in a view, though it does not fix the order of
                    // queries on the view.
                    using var createViewCmd = new SqlCommand(@"
                        CREATE VIEW [dbo].[" + viewName + @"] AS
                        SELECT        TOP (100) PERCENT dbo.pdvplu.pdvplu_cve AS aCve, dbo.pdvplu.pdvplu_noml AS aNomL,
                                      dbo.pdvplu.pdvplu_nomc AS aNomC, dbo.pdvplu.pdvplu_tab AS aTab, dbo.pdvtbt.pdvtbt_des AS aTabDes,
                                      dbo.pdvplu.pdvplu_mod AS aMod, dbo.pdvplu.pdvplu_pre1 AS aPre1, dbo.pdvplu.pdvplu_pre2 AS aPre2,
                                      dbo.pdvplu.pdvplu_pre3 AS aPre3, dbo.pdvplu.pdvplu_pre4 AS aPre4, dbo.pdvplu.pdvplu_pre5 AS aPre5,
                                      dbo.pdvplu.pdvplu_pre6 AS aPre6, dbo.pdvplu.pdvplu_pre7 AS aPre7, dbo.pdvplu.pdvplu_pre8 AS aPre8,
                                      dbo.pdvplu.pdvplu_pre9 AS aPre9, LEN(dbo.pdvplu.pdvplu_cve) AS aLen, dbo.pdvplu.pdvplu_vec AS aVec,
                                      dbo.pdvplu.pdvplu_inv AS aInv, dbo.pdvplu.pdvplu_tabiva AS aTabIva, dbo.pdvplu.pdvplu_prk1 AS aPrk1,
                                      dbo.pdvplu.pdvplu_prk2 AS aPrk2, dbo.pdvplu.pdvplu_prk3 AS aPrk3, dbo.pdvplu.pdvplu_prk4 AS aPrk4,
                                      dbo.pdvplu.pdvplu_prk5 AS aPrk5, dbo.pdvplu.pdvplu_prk6 AS aPrk6, dbo.pdvplu.pdvplu_prk7 AS aPrk7,
                                      dbo.pdvplu.pdvplu_prk8 AS aPrk8, dbo.pdvplu.pdvplu_prk9 AS aPrk9, dbo.pdvplu.pdvplu_img AS aImg,
                                      dbo.pdvplu.pdvplu_canplu AS aCan, dbo.pdvplu.pdvplu_txtplu AS aTxtPlu
                        FROM dbo.pdvplu
                        LEFT OUTER JOIN dbo.pdvtbt ON dbo.pdvplu.pdvplu_tab = dbo.pdvtbt.pdvtbt_cve
                        ORDER BY aCve;
                    ", connection);
                    createViewCmd.ExecuteNonQuery();
                }

                bRet = true;
            }
            catch (Exception ex)
            {
                bRet = false;
                _logger.LogCritical(ex, "CheckDatabaseSchemaAsync");
            }

            return bRet;
        }

        /// <summary>
        /// An empresa is valid when its id is listed in the setting Empresas and its sales database
        /// is ready: it exists, or is restored from its .7z, or is created from the scripts; then
        /// the schema check must pass.
        /// </summary>
        public async Task<bool> IsThisAValidEmpresa(int idEmpresa)
        {
            // A missing or empty Empresas section yields an empty array, so every id is rejected.
            var empresas = _configuration.GetSection("Empresas").Get<int[]>() ?? [];
            if (!empresas.Contains(idEmpresa)) return false;

            var pdvDbName = _configuration["PdvDbName"] ?? "BDPdv_Ventas";
            // Short-circuit order: a restore is tried only when the database is missing, and
            // creation from scripts only when the restore also fails. The archive is extracted to
            // RootDataPath, or to the application directory when that setting is absent.
            if (!await CheckDatabaseExists(pdvDbName)
                && !await RestoreBdAsync(pdvDbName, _configuration["RootDataPath"] ?? AppContext.BaseDirectory)
                && !await CreateBDPdvVentasAsync())
                return false;

            // The schema check runs however the database became available, and its result decides
            // validity.
            return await CheckDatabaseSchemaAsync();
        }
    }
}
