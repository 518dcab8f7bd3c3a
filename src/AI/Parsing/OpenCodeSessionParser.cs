/*
 * Reads session summaries from an SQLite file named opencode.db under the given root. It turns
 * each row of the session table into an AIWorkSession tagged with the OpenCode provider and the
 * caller's machine name. The method is an iterator, so the database opens only when enumeration
 * starts. The connection, command and reader stay open until the caller finishes or disposes the
 * enumerator.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO;

namespace Belveza.Development.AI.Parsing
{
	public class OpenCodeSessionParser : IAISessionParser
	{
		public IEnumerable<AIWorkSession> ParseSessions(string providerRootPath, string machineName, DateTime? startDate = null, DateTime? endDate = null)
		{
			var dbPath = Path.Combine(providerRootPath, "opencode.db");
			// A missing database file gives an empty sequence instead of an exception.
			if (!File.Exists(dbPath)) yield break;

			// The file is opened read-only, and pooling is off so no pooled handle keeps it open
			// after the enumerator is disposed.
			var csb = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
			{
				DataSource = dbPath,
				Mode       = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
				Pooling    = false,
			};

			using var connection = new Microsoft.Data.Sqlite.SqliteConnection(csb.ToString());
			connection.Open();

			using var command    = connection.CreateCommand();
			command.CommandText = "SELECT id, directory, title, tokens_input, tokens_output, tokens_cache_read, tokens_cache_write, time_created, time_updated FROM session;";

			using var reader = command.ExecuteReader();
			while (reader.Read())
			{
				// Null directory and title become empty strings. Token counts and both timestamps
				// are read as 64-bit integers, and the timestamps are treated as Unix
				// milliseconds: 1500 becomes 1.5 seconds after the epoch, at UTC offset zero.
				yield return new AIWorkSession
				{
					Provider         = AICodingProvider.OpenCode,
					Machine          = machineName,
					SessionId        = reader.GetString(0),
					ProjectPath      = reader.IsDBNull(1) ? "" : reader.GetString(1),
					ThreadTitle      = reader.IsDBNull(2) ? "" : reader.GetString(2),
					InputTokens      = reader.GetInt64(3),
					OutputTokens     = reader.GetInt64(4),
					CacheReadTokens  = reader.GetInt64(5),
					CacheWriteTokens = reader.GetInt64(6),
					StartTime        = DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(7)),
					EndTime          = DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(8)),
				};
			}
		}
	}
}
