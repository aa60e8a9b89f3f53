/*
 * Gzip-compresses UTF-8 text into byte arrays and decompresses it back to text, in two pairs that
 * differ in how they flush and read. It also compresses a memory stream to bytes and decompresses
 * a gzip stream to text. The text decompressors decode with StreamReader's default UTF-8 handling,
 * which matches what the compressors write. Two DataTable helpers key rows by one column's string
 * form and trim string cells in place.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Microsoft.VisualBasic.CompilerServices;

namespace BralaLin
{
    public static class SubsFuncsGeneric
    {
        public static async ValueTask<byte[]> CompressStringAsync(string text)
        {
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(text);
            // The memory stream outlives the gzip block because disposing the gzip stream writes
            // the trailer and closes ms, and ToArray still returns the bytes of a closed
            // MemoryStream.
            await using var ms = new MemoryStream();
            await using (var gzip = new GZipStream(ms, CompressionMode.Compress))
            {
                await gzip.WriteAsync(buffer);
                await gzip.FlushAsync();
            }
            return ms.ToArray();
        }

        public static async ValueTask<string> DecompressStringAsync(byte[] compressedData)
        {
            using var ms = new MemoryStream(compressedData, false);
            await using var gzip = new GZipStream(ms, CompressionMode.Decompress);
            using var reader = new StreamReader(gzip);
            return await reader.ReadToEndAsync();
        }

        public static async ValueTask<byte[]> CompressStringV2Async(string text)
        {
            var buffer = System.Text.Encoding.UTF8.GetBytes(text);
            await using var ms = new MemoryStream();

            // Setting leaveOpen keeps ms usable after Close, which writes the remaining compressed
            // data and trailer before the bytes are copied out.
            await using (var gzip = new GZipStream(ms, CompressionMode.Compress, true))
            {
                await gzip.WriteAsync(buffer);
                gzip.Close();  // Cierra la secuencia para vaciar buffers internos
                ms.Position = 0;
                return ms.ToArray();
            }
        }


        public static async ValueTask<string> DecompressStringV2Async(byte[] compressedData)
        {
            using var ms = new MemoryStream(compressedData, false);
            await using var gzip = new GZipStream(ms, CompressionMode.Decompress);
            using var reader = new StreamReader(gzip);

            // Leer todo el contenido de forma asíncrona
            var result = new System.Text.StringBuilder();
            var buffer = new char[4096];
            int charsRead;
            // Reads in 4096-character chunks until ReadAsync returns zero at end of data.
            while ((charsRead = await reader.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                result.Append(buffer, 0, charsRead);
            }

            return result.ToString();
        }

        public static async Task<byte[]> CompressStreamAsync(MemoryStream uncompressedStream)
        {
            using var compressedStream = new MemoryStream();
            await using (var gzipStream = new GZipStream(compressedStream, CompressionMode.Compress, leaveOpen: true))
            {
                // Copies from the source's current position, so a stream that was just written
                // must be rewound to zero first.
                await uncompressedStream.CopyToAsync(gzipStream);
            }
            return compressedStream.ToArray();
        }

        public static async ValueTask<string> DecompressStreamAsync(MemoryStream compressedStream)
        {
            // Decompresses from the stream's current position. Because leaveOpen is not set,
            // disposing gzipStream also closes the caller's stream.
            await using var gzipStream = new GZipStream(compressedStream, CompressionMode.Decompress);
            using var reader = new StreamReader(gzipStream);

            // Leer todo el contenido de forma asíncrona
            var result = new System.Text.StringBuilder();
            var buffer = new char[4096];
            int charsRead;
            while ((charsRead = await reader.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                result.Append(buffer, 0, charsRead);
            }

            return result.ToString();
        }


        public static Dictionary<string, DataRow> BuildIndex(DataTable table, int keyColumnIndex)
        {
            // A later row with the same key string replaces an earlier one. For example, keys 5,
            // 7, 5 give two entries, and the third row is stored under 5.
            var dict = new Dictionary<string, DataRow>(table.Rows.Count);
            foreach (DataRow row in table.Rows)
                dict[Conversions.ToString(row[keyColumnIndex])] = row;
            return dict;
        }

        /// <summary>
        /// Changes the table in place and returns the same instance. Only string-typed columns are
        /// touched: DBNull becomes an empty string, and ' ab ' becomes 'ab'.
        /// </summary>
        public static DataTable Trim_Datatable(DataTable dt)
        {
            foreach (DataRow row in dt.Rows)
            {
                // Iterar por cada columna
                foreach (DataColumn column in dt.Columns)
                {
                    // Verificar si la columna es de tipo texto (String)
                    if (column.DataType == Type.GetType("System.String"))
                    {
                        // Aplicar Trim a los valores
                        if (row[column.ColumnName] is System.DBNull)
                            row[column.ColumnName] = "";
                        else
                            row[column.ColumnName] = row[column.ColumnName].ToString()?.Trim();

                    }
                }
            }

            return dt;
        }
    }
}
