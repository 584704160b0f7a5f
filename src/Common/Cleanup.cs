using System;
using System.Threading;
using System.IO;
using System.Data.SQLite;
using System.Security.Principal;
using QuaneVo.Api.Maps;

namespace QuaneVo.Api.Common
{
	/// <summary>
	/// Summary description for Cleanup.
	/// </summary>
	/// 
	public class Cleanup
	{
		/// <summary>
		/// Allows at most one cleanup thread at a time; it is reset when that thread finishes or
		/// fails to start.
		/// </summary>
		private static bool IsThreadStarted = false;
		private static object LockObject = new object();
		private PageInfo pageInfo = null;

		public class CleanupThreadParams
		{
			public WindowsIdentity windowsIdentity = null;

			public CleanupThreadParams(WindowsIdentity windowsIdentity)
			{
				this.windowsIdentity = windowsIdentity;
			}

			public void Start()
			{
				if (windowsIdentity != null)
				{
					windowsIdentity.Impersonate();
				}
				// Cleanup runs at lowest priority so it does not compete with request threads.
				Thread.CurrentThread.Priority = ThreadPriority.Lowest;
			}
		}

        /// <summary>
		/// Initializes instances of the Cleanup class.
		/// </summary>
		public Cleanup(PageInfo pageInfo)
		{
			this.pageInfo = pageInfo;
		}

		/// <summary>
		/// Starts the cleanup thread.
		/// </summary>
        public void Start()
        {
            lock (LockObject)
            {
                if (!IsThreadStarted)
                {
                    try
                    {
                        IsThreadStarted = true;
                        Thread thread = new Thread(new ParameterizedThreadStart(CleanupProcessThread));
                        thread.SetApartmentState(ApartmentState.MTA);
                        WindowsIdentity windowsIdenity = System.Security.Principal.WindowsIdentity.GetCurrent();
						
                        thread.Start(new CleanupThreadParams(windowsIdenity));
                    }
                    catch
                    {
                        // If the thread cannot be started, the flag is cleared so a later call can
                        // try again.
                        IsThreadStarted = false;
                    }
                }
            }
        }

		private void CleanupProcessThread(object cleanupThreadParams)
		{
            PageInfoCache.Clear();
            Log.SetThreadReportId("Cleanup");

			try
			{
				using(new PageInfoActive(pageInfo, "CleanupProcessThread"))
				{
					((CleanupThreadParams)cleanupThreadParams).Start();
					CleanupProcess();
				}
			}
			finally
			{
				IsThreadStarted = false;
			}
		}

		/// <summary>
		/// The actual cleanup process. 
		/// Cleans out temp folder.
		/// </summary>
		public void CleanupProcess() 
		{
			// clean up [<appPath>\]temp folder
			CleanupTempFiles(pageInfo.SetupData.TempPath);
			// clean up temp_url folder
			CleanupTempFiles(pageInfo.SetupData.TempUrlPath);
            // clear up cloud storage temp folder
            CloudStorage.CloudStorageBase.CleanupTempFiles(pageInfo);
            // clean up google map cache
            ClearGoogleMapCache(pageInfo);
        }

		/// <summary>
		/// Delete temporary (older than max age) files in the specified folder
		/// </summary>
		/// <param name="path">The path to the directory to clean</param>
		private void CleanupTempFiles(string path) 
        {
            try
            {
                // MaxTempFileAge is in minutes; with 60, files last written more than an hour ago
                // are deleted.
                DateTime expiredDate = DateTime.Now.AddMinutes(pageInfo.SetupData.General.MaxTempFileAge * -1);

                DirectoryInfo info = new DirectoryInfo(path);
                foreach (FileInfo fileInfo in info.GetFiles())
                {
                    if (fileInfo.LastWriteTime < expiredDate)
                    {
                        try
                        {
                            // Files that cannot be deleted, such as files still in use, are
                            // skipped; they are tried again on the next pass.
                            fileInfo.Delete();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch {; }
		}

        /// <summary>
        /// Deletes all Google Map API data from the cache table that is older then 30 days. 
        /// </summary>
        /// <param name="pageInfo">The pageInfo object</param>
        private void ClearGoogleMapCache(PageInfo pageInfo)
        {
            string DBPath = System.IO.Path.Combine(pageInfo.SetupData.MapCachePath, "MapLocationDataBase.sqlite");
            // check if file exist
            if (!File.Exists(DBPath))
                return;
            // create a new database connection
            using (SQLiteConnection sqlConnection = new SQLiteConnection(string.Format("Data Source={0};Version=3;", DBPath)))
            {
                sqlConnection.Open();
                // check if the table structure is the old format
                if (GoogleMapTimeStampColumnExists(sqlConnection))
                {
                    DeleteOldGoogleMapData(sqlConnection);
                }
                else
                {
                    // drop the table
                    using (SQLiteCommand mcCommand = new SQLiteCommand("DROP TABLE mapLocations", sqlConnection))
                    {
                        mcCommand.ExecuteNonQuery();
                    }
                    // create a new google API cache table
                    GoogleMap.CreateGoogleMapTableWithTimeStamp(sqlConnection);
                }
            }

        }

        /// <summary>
        /// Check to see if the timestamp column exist in the database
        /// </summary>
        /// <param name="c">The database connection</param>
        /// <returns>True if the column exist false if not</returns>
        private bool GoogleMapTimeStampColumnExists(SQLiteConnection c)
        {
            using (SQLiteCommand mcCommand = new SQLiteCommand("PRAGMA table_info('mapLocations')", c))
            {
                using (SQLiteDataReader mcReader = mcCommand.ExecuteReader())
                {
                    while (mcReader.Read())
                    {
                        // check if the the column named timestamp
                        if (mcReader["name"].ToString() == "timeStamp")
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Deletes all Google Map API data from the database table thats older then
        /// 30 day.
        /// </summary>
        /// <param name="c">The database connection</param>
        void DeleteOldGoogleMapData(SQLiteConnection c)
        {
            // the expiredDate is the current time minus 30 days
            string expiredDate;
            // Written in the same text format as the stored timestamps, so that the string
            // comparison in SQL orders the dates correctly.
            expiredDate = DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);

            using (SQLiteCommand mcCommand = new SQLiteCommand("DELETE FROM mapLocations WHERE timeStamp <= @expiredDate", c))
            {
                mcCommand.Parameters.AddWithValue("@expiredDate", expiredDate);
                mcCommand.ExecuteNonQuery();
            }
        }

        public static void Execute(PageInfo pageInfo)
        {
            // Unlocked check to avoid taking the lock; Start checks again under the lock.
            if (!IsThreadStarted)
            {
                new Cleanup(pageInfo).Start();
            }
        }
    }
}
