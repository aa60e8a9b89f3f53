/*
 * Plain data classes with no logic beyond constructors and default values. UploadDatav2 carries
 * one upload together with an optional list of Client records, and UploadDataResponsev2 reports
 * the outcome of saving it. StatsResponse and UploadDataValues share nearly the same fields: the
 * first holds a DataSet, while the second implements IUploadDataValues and holds a table count
 * instead. The Column attributes only matter to a mapper that reads DataAnnotations.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using RalsaRo.Interfaces;

namespace BralaLin.Models
{
    public class UploadDatav2
    {
        public string? Status { get; set; }
        public string? Client { get; set; }
        public string? Site { get; set; }
        public string? SiteName { get; set; }
        public DateTime SalesDate { get; set; }
        public string? Data { get; set; }
        public string? Ip { get; set; }
        public string? Guid { get; set; }
        public string? System { get; set; }
        /// <summary>
        /// Nullable, so consumers must check for null before iterating the client records.
        /// </summary>
        public List<Client>? ClientData { get; set; }
    }

    public class Client
    {
        /// <summary>
        /// Asks a DataAnnotations-aware mapper, such as Entity Framework, to use the "integer"
        /// column type for this property.
        /// </summary>
        [Column(TypeName = "integer")]
        public int ClientId { get; set; }

        public string? FiscalName { get; set; }
        public string? Name { get; set; }
        public string? Rfc { get; set; }
        public string? Zone { get; set; }
        public string? Office { get; set; }

        /// <summary>
        /// New instances start enabled (1), and a deserialized object keeps 1 when the payload
        /// omits this property.
        /// </summary>
        [Column(TypeName = "integer")]
        public int Enabled { get; set; } = 1;

        /// <summary>
        /// Unlike its neighbours, this property has no Column attribute, so its column type falls
        /// to the mapper's default for int.
        /// </summary>
        public int DebugMode { get; set; } = 0;

        /// <summary>
        /// The dashboard starts off (0), while stats below start on (1).
        /// </summary>
        [Column(TypeName = "integer")]
        public int EnableDashboard { get; set; } = 0;

        [Column(TypeName = "integer")]
        public int EnableStats { get; set; } = 1;
    }

    public class UploadDataResponsev2
    {
        /// <summary>
        /// Leaves every property at null, false or 0, as object initializers and serializers
        /// expect.
        /// </summary>
        public UploadDataResponsev2()
        { }
        /// <summary>
        /// Copies all eight arguments into the matching properties. SalesDate arrives as a string
        /// here, unlike the DateTime in UploadDatav2, so the caller chooses its format.
        /// </summary>
        public UploadDataResponsev2(string status, string msg, bool sucess, string salesDate, int size, string siteName, string guid, int reports)
        {
            Status = status;
            Msg = msg;
            Sucess = sucess;
            SalesDate = salesDate;
            Size = size;
            SiteName = siteName;
            Guid = guid;
            Reports = reports;
        }

        public string? Status { get; set; }
        public string? Msg { get; set; }
        public bool Sucess { get; set; }
        public string? SalesDate { get; set; }
        public int Size { get; set; }
        public string? SiteName { get; set; }
        public string? Guid { get; set; }
        public int Reports { get; set; }
    }

    /// <summary>
    /// Its string fields are nullable, unlike UploadDataValues, where most of them default to empty
    /// strings.
    /// </summary>
    public class StatsResponse
    {
        public int Status { get; set; }
        public int Sucess { get; set; }
        public string? Msg { get; set; }
        public DateTime CreationDateTimeUtc { get; set; }
        public int Client { get; set; }
        public int Site { get; set; }
        public string? SiteName { get; set; }
        public DateTime SalesDate { get; set; }
        public int System { get; set; }
        public int Now { get; set; }
        public string? GenerateReportsVersion { get; set; }
        public int ElapsedTime { get; set; }
        public int NewSalesDate { get; set; }
        public int NewSalesYear { get; set; }
        public int YearToCalculate { get; set; }
        public string? TimeZoneOffset { get; set; }
        public int IsBatch { get; set; }
        public int BatchId { get; set; }
        public string? osVersion { get; set; }
        public string? netVersion { get; set; }
        public string? pdvVersion { get; set; }
        public string? backendPdvVersion { get; set; }
        /// <summary>
        /// Nullable DataSet holding the result tables.
        /// </summary>
        public DataSet? Data { get; set; }
    }

    /// <summary>
    /// Msg, SiteName, GenerateReportsVersion and TimeZoneOffset start as string.Empty, so they are
    /// not null unless null is assigned; the version strings stay nullable.
    /// </summary>
    public class UploadDataValues : IUploadDataValues
    {
        public int Status { get; set; }
        public int Sucess { get; set; }
        public string Msg { get; set; } = string.Empty;
        public DateTime CreationDateTimeUtc { get; set; }
        public int Client { get; set; }
        public int Site { get; set; }
        public string SiteName { get; set; } = string.Empty;
        public DateTime SalesDate { get; set; }
        public int System { get; set; }
        public int Now { get; set; }
        public string GenerateReportsVersion { get; set; } = string.Empty;
        public int ElapsedTime { get; set; }
        public int NewSalesDate { get; set; }
        public int NewSalesYear { get; set; }
        public int YearToCalculate { get; set; }
        public string TimeZoneOffset { get; set; } = string.Empty;
        public int IsBatch { get; set; }
        public int BatchId { get; set; }
        public string? osVersion { get; set; }
        public string? netVersion { get; set; }
        public string? pdvVersion { get; set; }
        public string? backendPdvVersion { get; set; }
        /// <summary>
        /// Holds a count where StatsResponse holds a DataSet, and starts at 0.
        /// </summary>
        public int DataTablesCount { get; set; } = 0;
    }
}
