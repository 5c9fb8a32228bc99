/*
 * Stores one row per source video in the te_VideoTranscoding_Video table, keyed by FileStoreKey,
 * Path and FileName, and maps those rows to Video objects. Each method opens its own connection
 * through GetSqlConnection, runs one command and closes it, so no state is kept between calls.
 * Install creates or upgrades the table and has to run before the other methods can query it;
 * Uninstall drops it. FindOrCreate registers a file and resets it when its size changes, List
 * pages through rows, Get and Delete match rows by source location or transcoded path, and Update
 * writes status and metadata back.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Valbeto.Evolution.Extensibility;
using Valbeto.Evolution.Extensibility.Api.Version1;
using Valbeto.Evolution.Extensibility.Storage.Version1;

namespace Valbeto.Evolution.VideoTranscoding
{
	/// <summary>
	/// The data provider for the plugin. Contains all the code 
	/// to talk to our custom SQL tables to store/retrieve data.
	/// </summary>
	public class DataProvider : IDataProvider
	{
		private IConfigurationService _configurationService;

		private const string DatabaseOwner = "dbo";

		public DataProvider(IConfigurationService configurationService)
		{
			_configurationService = configurationService;
		}

		/// <summary>
		/// Numbers rows with ROW_NUMBER over Timestamp in the chosen direction, then keeps those
		/// whose number falls in (PagingBegin, PagingEnd]. The status filter sits in the inner
		/// query, so the numbering counts only matching rows and pages stay full.
		/// </summary>
		public List<Video> List(FileStatus? status = null, int? pageIndex = 0, int? pageSize = 20, SortOrder sortOrder = SortOrder.Ascending)
		{
			var videoCollection = new List<Video>();

			string sSQL = @"
					SELECT
						[FileStoreKey],
						[Path],
						[FileName],
						[Timestamp],
						[ContentLength],
						[Width],
						[Height],
						[BitRate],
						[Status],
						[TranscodingProgress],
						[UserId]
					FROM (
						SELECT 
							ROW_NUMBER() OVER ( ORDER BY [Timestamp] " + (sortOrder == SortOrder.Ascending ? "ASC" : "DESC") + @" ) AS RowNum,
							[FileStoreKey],
							[Path],
							[FileName],
							[Timestamp],
							[ContentLength],
							[Width],
							[Height],
							[BitRate],
							[Status],
							[TranscodingProgress],
							[UserId]
						FROM [dbo].[te_VideoTranscoding_Video]
						" + (status != null ? "WHERE [Status] = @Status" : "") + @"
					) AS Videos
					WHERE RowNum > @PagingBegin
						AND RowNum <= @PagingEnd
					ORDER BY RowNum";

			using (SqlConnection cnn = GetSqlConnection())
			using (SqlCommand cmd = new SqlCommand(sSQL, cnn))
			{
				// Example: pageIndex 2 and pageSize 20 give PagingBegin 40 and PagingEnd 60,
				// returning rows 41 through 60; pageIndex 0 returns rows 1 through 20.
				cmd.Parameters.Add("@PagingBegin", SqlDbType.Int).Value = pageSize * pageIndex;
				cmd.Parameters.Add("@PagingEnd", SqlDbType.Int).Value = pageSize * (pageIndex + 1);

				if (status != null)
				{
					// Added only when status is set, matching the WHERE clause spliced into the
					// inner query above.
					cmd.Parameters.Add("@Status", SqlDbType.Int).Value = status;
				}

				cnn.Open();

				using (var dr = cmd.ExecuteReader(CommandBehavior.CloseConnection))
				{
					while (dr.Read())
					{
						videoCollection.Add(PopulateFileFromIDataReader(dr));
					}
					dr.Close();
				}
				cnn.Close();
			}

			return videoCollection;
		}

		/// <summary>
		/// Runs one batch that inserts the row if it is absent, resets it if its size has changed,
		/// and then selects it, so the caller gets the row as stored after the batch. FileStoreKey,
		/// Path and FileName form the primary key, so at most one row comes back.
		/// </summary>
		public Video FindOrCreate(Video video)
		{
			Video foundVideo = null;

			// Status is NOT NULL, so @ExistingStatus staying NULL after the lookup means no row
			// exists. A different ContentLength is treated as a new file: Status goes back to 0,
			// Timestamp is refreshed, and BitRate, Width, Height and TranscodingProgress are
			// cleared. UserId is kept, and a row with an unchanged size is left untouched.
			string sSQL = @"
DECLARE @ExistingStatus INT, @ExistingContentLength BIGINT
	
SET @ExistingStatus = NULL

SELECT @ExistingStatus = [Status], @ExistingContentLength = [ContentLength]
FROM [dbo].[te_VideoTranscoding_Video]
WHERE [FileStoreKey] = @FileStoreKey
	    AND [Path] = @Path
	    AND [FileName] = @FileName

IF @ExistingStatus IS NULL
BEGIN
	INSERT [dbo].[te_VideoTranscoding_Video] (
		[FileStoreKey],
		[Path],
		[FileName],
		[Status],
		[Timestamp],
		[ContentLength],
		[TranscodingProgress],
		[UserId]
	)
	VALUES (
		@FileStoreKey,
		@Path,
		@FileName,
		0,
		@Date,
		@ContentLength,
		0,
		@UserId
	)
END
ELSE IF @ContentLength <> @ExistingContentLength
BEGIN
	UPDATE [dbo].[te_VideoTranscoding_Video]
	SET [Status] = 0,
		[Timestamp] = @Date,
		[ContentLength] = @ContentLength,
		[BitRate] = null,
		[Width] = null,
		[Height] = null,
		[TranscodingProgress] = null
	WHERE [FileStoreKey] = @FileStoreKey
		    AND [Path] = @Path
		    AND [FileName] = @FileName
END
	
SELECT [FileStoreKey], [Path], [FileName], [Status], [Timestamp], [ContentLength], [BitRate], [Width], [Height], [TranscodingProgress], [UserId]
FROM [dbo].[te_VideoTranscoding_Video]
WHERE [FileStoreKey] = @FileStoreKey
		    AND [Path] = @Path
		    AND [FileName] = @FileName
";

			using (SqlConnection cnn = GetSqlConnection())
			using (SqlCommand cmd = new SqlCommand(sSQL, cnn))
			{
				cmd.Parameters.Add("@FileStoreKey", SqlDbType.NVarChar).Value = video.FileStoreKey;
				cmd.Parameters.Add("@Path", SqlDbType.NVarChar).Value = video.Path;
				cmd.Parameters.Add("@FileName", SqlDbType.NVarChar).Value = video.FileName;
				cmd.Parameters.Add("@ContentLength", SqlDbType.BigInt).Value = video.ContentLength;
				cmd.Parameters.Add("@Date", SqlDbType.DateTime).Value = System.DateTime.UtcNow;
				// A null UserId is stored as 0, not as NULL.
				cmd.Parameters.Add("@UserId", SqlDbType.Int).Value = video.UserId.GetValueOrDefault();

				cnn.Open();

				using (var dr = cmd.ExecuteReader(CommandBehavior.CloseConnection))
				{
					if (dr.Read())
					{
						foundVideo = PopulateFileFromIDataReader(dr);
					}
					dr.Close();
				}
				cnn.Close();
			}

			return foundVideo;
		}

		/// <summary>
		/// Always filters on FileName, then narrows by transcoded path when one is given, or else
		/// by source store key and path, but only when both are set. With neither, any row with
		/// that FileName can match. Only the first row read is mapped, and null is returned when
		/// nothing matches.
		/// </summary>
		public Video Get(VideoQuery query)
		{
			Video video = null;
			StringBuilder sb = new StringBuilder(@"SELECT 
	[FileStoreKey],
	[Path],
	[FileName],
	[Status],
	[Timestamp],
	[ContentLength],
	[BitRate],
	[Width],
	[Height],
	[TranscodingProgress],
	[UserId]
FROM [dbo].[te_VideoTranscoding_Video]
WHERE [FileName] = @FileName");

			List<SqlParameter> parameters = new List<SqlParameter> { new SqlParameter("@FileName", SqlDbType.NVarChar) { Value = query.FileName } };

			if (!string.IsNullOrEmpty(query.TranscodedFilePath))
			{
				// The transcoded file path is FileStoreKey and Path joined by the storage directory
				// separator, compared as Delete does.
				sb.Append(" AND (ISNULL(FileStoreKey,'') + '" + CentralizedFileStorage.DirectorySeparator + @"' + ISNULL(Path,'') = @Path)");
				// Example: a row with FileStoreKey "k" and Path "p" matches a TranscodedFilePath
				// made of k, the separator and p.
				parameters.Add(new SqlParameter("@Path", SqlDbType.NVarChar) { Value = query.TranscodedFilePath });
			}
			else if (!string.IsNullOrEmpty(query.SourceFileStoreKey) && !string.IsNullOrEmpty(query.SourcePath))
			{
				sb.Append(" AND [Path] = @Path AND [FileStoreKey] = @FileStoreKey");
				parameters.Add(new SqlParameter("@Path", SqlDbType.NVarChar) { Value = query.SourcePath });
				parameters.Add(new SqlParameter("@FileStoreKey", SqlDbType.NVarChar) { Value = query.SourceFileStoreKey });
			}

			using (SqlConnection cnn = GetSqlConnection())
			using (SqlCommand cmd = new SqlCommand(sb.ToString(), cnn))
			{
				parameters.ForEach(p => cmd.Parameters.Add(p));

				cnn.Open();

				using (var dr = cmd.ExecuteReader(CommandBehavior.CloseConnection))
				{
					if (dr.Read())
					{
						video = PopulateFileFromIDataReader(dr);
					}
					dr.Close();
				}
				cnn.Close();
			}

			return video;
		}

		/// <summary>
		/// Builds a DELETE whose conditions are ANDed onto WHERE 1=1, so each supplied field
		/// narrows the match. Unlike Get, either source field alone is enough here, and FileName
		/// applies in both branches. A null query, or one with every field empty, leaves only WHERE
		/// 1=1, which matches every row.
		/// </summary>
		public void Delete(VideoQuery deleteQuery)
		{
			StringBuilder deleteQueryBuilder = new StringBuilder("DELETE FROM [dbo].[te_VideoTranscoding_Video] WHERE 1=1 ");
			List<SqlParameter> parameters = new List<SqlParameter>();

			if (deleteQuery != null)
			{
				// when the transcoded file path is provided use it in a statement to remove entities that match it
				if (!string.IsNullOrEmpty(deleteQuery.TranscodedFilePath))
				{
					deleteQueryBuilder.Append(" AND (ISNULL(FileStoreKey,'') + '" + CentralizedFileStorage.DirectorySeparator + @"' + ISNULL(Path,'') = @Path)");
					parameters.Add(new SqlParameter("@Path", SqlDbType.NVarChar) { Value = deleteQuery.TranscodedFilePath });
				}
				// otherwise, use the source information
				else if (!string.IsNullOrEmpty(deleteQuery.SourceFileStoreKey) || !string.IsNullOrEmpty(deleteQuery.SourcePath))
				{
					if (!string.IsNullOrEmpty(deleteQuery.SourceFileStoreKey))
					{
						deleteQueryBuilder.Append(" AND [FileStoreKey] = @FileStoreKey ");
						parameters.Add(new SqlParameter("@FileStoreKey", SqlDbType.NVarChar) { Value = deleteQuery.SourceFileStoreKey });
					}
					if (!string.IsNullOrEmpty(deleteQuery.SourcePath))
					{
						deleteQueryBuilder.Append(" AND [Path] = @Path ");
						parameters.Add(new SqlParameter("@Path", SqlDbType.NVarChar) { Value = deleteQuery.SourcePath });
					}
				}

				if (!string.IsNullOrEmpty(deleteQuery.FileName))
				{
					deleteQueryBuilder.Append(" AND [FileName] = @FileName ");
					parameters.Add(new SqlParameter("@FileName", SqlDbType.NVarChar) { Value = deleteQuery.FileName });
				}
			}

			using (SqlConnection cnn = GetSqlConnection())
			using (SqlCommand cmd = new SqlCommand(deleteQueryBuilder.ToString(), cnn))
			{
				parameters.ForEach(p => cmd.Parameters.Add(p));

				cnn.Open();
				cmd.ExecuteNonQuery();

				cnn.Close();
			}
		}

		/// <summary>
		/// Overwrites Status, Width, Height, BitRate, TranscodingProgress and UserId for the row
		/// with the given key; ContentLength and Timestamp are not touched. Null values in video
		/// are written as 0 rather than NULL, so a Video carrying only its key and status zeroes
		/// the other columns. If no row has that key, nothing changes.
		/// </summary>
		public void Update(Video video)
		{
			string sSQL = @"
	UPDATE [dbo].[te_VideoTranscoding_Video]
	SET [Status] = @Status, [Width] = @Width, [Height] = @Height, [BitRate] = @BitRate, [TranscodingProgress] = @TranscodingProgress, [UserId] = @UserId
	WHERE [FileStoreKey] = @FileStoreKey
	      AND [Path] = @Path
	      AND [FileName] = @FileName
";

			using (SqlConnection cnn = GetSqlConnection())
			using (SqlCommand cmd = new SqlCommand(sSQL, cnn))
			{
				cmd.Parameters.Add("@FileStoreKey", SqlDbType.NVarChar).Value = video.FileStoreKey;
				cmd.Parameters.Add("@Path", SqlDbType.NVarChar).Value = video.Path;
				cmd.Parameters.Add("@FileName", SqlDbType.NVarChar).Value = video.FileName;
				cmd.Parameters.Add("@Status", SqlDbType.Int).Value = (int)video.Status;
				cmd.Parameters.Add("@Width", SqlDbType.Int).Value = video.Width.GetValueOrDefault();
				cmd.Parameters.Add("@Height", SqlDbType.Int).Value = video.Height.GetValueOrDefault();
				cmd.Parameters.Add("@BitRate", SqlDbType.Int).Value = video.BitRate.GetValueOrDefault();
				cmd.Parameters.Add("@UserId", SqlDbType.Int).Value = video.UserId.GetValueOrDefault();
				cmd.Parameters.Add("@TranscodingProgress", SqlDbType.Float).Value = video.TranscodingProgress.GetValueOrDefault();

				cnn.Open();

				cmd.ExecuteNonQuery();

				cnn.Close();
			}
		}

		public void Install()
		{
			//************************************************************
			//Create a database table for the plugin to store file status
			//************************************************************
			string sSQL = @"
IF NOT EXISTS (SELECT 1
			   FROM dbo.sysobjects
			   WHERE id = OBJECT_ID(N'[dbo].[te_VideoTranscoding_Video]')
					 AND OBJECTPROPERTY(id, N'IsUserTable') = 1)
BEGIN
	CREATE TABLE [dbo].[te_VideoTranscoding_Video] (
		[FileStoreKey] NVARCHAR(150) NOT NULL,
		[Path] NVARCHAR(150) NOT NULL,
		[FileName] NVARCHAR(150) NOT NULL,
		[Status] INT NOT NULL,
		[Timestamp] DATETIME NOT NULL,
		[ContentLength] BIGINT NOT NULL,
		[BitRate] INT NULL,
		[Width] INT NULL,
		[Height] INT NULL,
		[TranscodingProgress] FLOAT NULL,
		[UserId] INT NULL
	) ON [PRIMARY]

	ALTER TABLE [dbo].[te_VideoTranscoding_Video]-- WITH NOCHECK
		ADD CONSTRAINT [PK_te_VideoTranscoding_Video] PRIMARY KEY CLUSTERED (
			[FileStoreKey],
			[Path],
			[FileName]
		) ON [PRIMARY]
END

IF NOT EXISTS(SELECT 1 FROM sys.columns
		  WHERE Name = N'UserId'
		  AND Object_ID = Object_ID(N'dbo.te_VideoTranscoding_Video'))
BEGIN
	ALTER TABLE [dbo].[te_VideoTranscoding_Video]
	ADD [UserId] INT NULL
END

IF NOT EXISTS(SELECT 1 FROM sys.columns c
	INNER JOIN sys.types t on t.system_type_id = c.system_type_id
	WHERE c.name = N'ContentLength' AND t.name = 'bigint'
	AND Object_ID = Object_ID(N'dbo.te_VideoTranscoding_Video'))
BEGIN
	ALTER TABLE [dbo].[te_VideoTranscoding_Video]
	ALTER COLUMN [ContentLength] bigint
END
";

			using (SqlConnection cnn = GetSqlConnection())
			using (SqlCommand cmd = new SqlCommand(sSQL, cnn))
			{
				cnn.Open();

				cmd.ExecuteNonQuery();

				cnn.Close();
			}
		}

		public void Uninstall()
		{
			//**********************************************
			//Remove database tables created by this plugin
			//**********************************************
			string sSQL = @"DROP TABLE [dbo].[te_VideoTranscoding_Video]";

			using (SqlConnection cnn = GetSqlConnection())
			using (SqlCommand cmd = new SqlCommand(sSQL, cnn))
			{
				cnn.Open();

				cmd.ExecuteNonQuery();

				cnn.Close();
			}
		}

		public void ReassignUserContent(int oldUserId, int newUserId)
		{
			//*************************************************
			//Reassign user-generated content references in this database
			//*************************************************
			string sSQL = @"
	UPDATE [dbo].[te_VideoTranscoding_Video]
	SET [UserId] = @NewUserId
	WHERE [UserId] = @OldUserId
";
			using (SqlConnection cnn = GetSqlConnection())
			using (SqlCommand cmd = new SqlCommand(sSQL, cnn))
			{
				cmd.Parameters.Add("@OldUserId", SqlDbType.Int).Value = oldUserId;
				cmd.Parameters.Add("@NewUserId", SqlDbType.Int).Value = newUserId;

				cnn.Open();

				cmd.ExecuteNonQuery();

				cnn.Close();
			}
		}

		public void DeleteUserContent(int userId)
		{
			//*************************************************
			//Remove user-generated content references in this database
			//*************************************************
			string sSQL = @"
	DELETE FROM [dbo].[te_VideoTranscoding_Video]
	WHERE [UserId] = @UserId
";
			using (SqlConnection cnn = GetSqlConnection())
			using (SqlCommand cmd = new SqlCommand(sSQL, cnn))
			{
				cmd.Parameters.Add("@UserId", SqlDbType.Int).Value = userId;

				cnn.Open();

				cmd.ExecuteNonQuery();

				cnn.Close();
			}
		}

		/******************
		HELPER FUCNTIONS
		******************/

		protected SqlConnection GetSqlConnection()
		{
			_configurationService.GetConfiguration();

			// Hands back an unopened connection for the named connection string in _cStrName;
			// callers open it and dispose it through their using blocks.
			return Apis.Get<IDatabaseConnections>().GetConnection(_cStrName);
		}

		/// <summary>
		/// Maps the current reader row to a Video by column name, so column order in the SELECT
		/// statements does not matter. The key columns and ContentLength are NOT NULL in the table
		/// and are read directly. Nullable columns are checked for DBNull first and left unset when
		/// null. The stored INT status is cast straight to FileStatus.
		/// </summary>
		private Video PopulateFileFromIDataReader(IDataReader dr)
		{
			var video = new Video();

			video.FileStoreKey = GetString(dr, "FileStoreKey");
			video.Path = GetString(dr, "Path");
			video.FileName = GetString(dr, "FileName");
			video.ContentLength = GetLong(dr, "ContentLength");

			if (dr["Width"] != System.DBNull.Value)
			{
				video.Width = GetInt32(dr, "Width");
			}

			if (dr["Height"] != System.DBNull.Value)
			{
				video.Height = GetInt32(dr, "Height");
			}

			if (dr["BitRate"] != System.DBNull.Value)
			{
				video.BitRate = GetInt32(dr, "BitRate");
			}

			if (dr["TranscodingProgress"] != System.DBNull.Value)
			{
				video.TranscodingProgress = GetDouble(dr, "TranscodingProgress");
			}

			if (dr["Timestamp"] != System.DBNull.Value)
			{
				video.CreatedAt = GetDateTime(dr, "Timestamp");
			}

			if (dr["UserId"] != System.DBNull.Value)
			{
				video.UserId = GetInt32(dr, "UserId");
			}

			// use the GetInt32 helper function to cast the value to a int32
			var status = GetInt32(dr, "Status");
			video.Status = (FileStatus)status;

			return video;
		}

		/// <summary>
		/// Like the helpers below it, looks up the column ordinal by name and reads the value with
		/// the typed getter, which throws on DBNull; this is why nullable columns are checked
		/// before these helpers are called.
		/// </summary>
		private static string GetString(IDataRecord dr, string name)
		{
			int i = dr.GetOrdinal(name);
			return dr.GetString(i);
		}

		private static int GetInt32(IDataRecord dr, string name)
		{
			int i = dr.GetOrdinal(name);
			return dr.GetInt32(i);
		}

		private static long GetLong(IDataRecord dr, string name)
		{
			int i = dr.GetOrdinal(name);
			return dr.GetInt64(i);
		}

		private static double GetDouble(IDataRecord dr, string name)
		{
			int i = dr.GetOrdinal(name);
			return dr.GetDouble(i);
		}

		private static System.DateTime GetDateTime(IDataRecord dr, string name)
		{
			int i = dr.GetOrdinal(name);
			return dr.GetDateTime(i);
		}

		/// <summary>
		/// Name of the platform connection string used for every connection in this class.
		/// </summary>
		private static readonly string _cStrName = "SiteSqlServer";
	}
}
