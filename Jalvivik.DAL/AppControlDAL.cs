/*
 * Reads and writes application control rules and their settings in a SQLite database under the
 * anti-virus folder. Rule queries come from the SQL templates at the top of the class. Some
 * $$...$$ tokens are filled by string replacement before the call. Others, and the @ names, are
 * handed to the database helpers as name/value pairs along with the template. Every public method
 * works out its own database path, so no set-up call is needed first. Group values are stored as
 * the list ids "1" and "2", and the UI column separates visible rules from invisible ones.
 * Exceptions are caught and logged, and the method returns its default or partly built result
 * instead.
 */
using System;
using Jalvivik.Common;
using Jalvivik.ObjectModule;
using System.Collections.Generic;
using System.Data;
using Jalvivik.ObjectModule.ApplicationControl;
using System.IO;

namespace Jalvivik.DAL
{
	public class AppControlDAL
	{
		#region SQL Query

		/// <summary>
		/// $$group_where$$ receives a Groupid=1 or Groupid=2 clause and $$ui$$ receives the
		/// visibility number, both pasted into the text before the query runs.
		/// </summary>
		private static string PA_SQL_SELECTAPPS_BYGROUP = "SELECT [ID], [Groupid], [ApplicationCheckSum], [ApplicationPath], [UI], [Engine] FROM [Applications] WHERE $$group_where$$ AND UI =$$ui$$";
		private static string PA_SQL_DELETE_ITEMS = "DELETE FROM [Applications] WHERE ID=@id";
		/// <summary>
		/// UI!=0 matches every row not stored with InVisiableAddedItem, so invisible rules survive
		/// this delete.
		/// </summary>
		private static string PA_SQL_DELETE_ALL_VISIBLE_ITEMS = "DELETE FROM [Applications] WHERE UI!=0";
		/// <summary>
		/// All tokens here are passed as name/value pairs to ExecuteNonQueryWithParams.
		/// </summary>
		private static string PA_SQL_INSERT = "INSERT INTO [Applications] ([Groupid], [ApplicationCheckSum], [ApplicationPath], [UI], [Engine], [update_time]) VALUES ($$groupid$$, $$checksum$$, $$path$$, $$ui$$, $$engine$$, $$update_time$$)";
		/// <summary>
		/// $$id$$ is replaced in the text before execution; the remaining tokens are passed as
		/// pairs, like the insert.
		/// </summary>
		private static string PA_SQL_UPDATE = "UPDATE [Applications] SET [Groupid]=$$groupid$$, [ApplicationCheckSum]=$$checksum$$, [ApplicationPath]=$$path$$, [UI]=$$ui$$, [Engine]=$$engine$$, [update_time]=$$update_time$$ WHERE [ID] = $$id$$";
		private static string PA_FIND_BY_CHECKSUM = "SELECT [ApplicationPath] FROM [Applications] WHERE ApplicationCheckSum = $$checksum$$";
		private static string PA_DELETE_BY_APPPATH = "DELETE FROM [Applications] WHERE ApplicationPath = @path";

		#endregion

		/// <summary>
		/// Compared with Convert.ToString of the Groupid column, concatenated into SQL text and
		/// passed as a query value, so it is kept in string form.
		/// </summary>
		private static string _allowedListID = "1"; //need to be as string

		/// <summary>
		/// Every Group other than AllowList is written and queried with this id.
		/// </summary>
		private static string _deniedListID = "2"; //need to be as string

		public static int SecurityCenterAddedItem = 1;

		/// <summary>
		/// UI value read by GetInvisibleAppControlListEx.
		/// </summary>
		public static int InVisiableAddedItem = 0;

		public static int VisiableAddedItem = 1;

		#region Private methods



		/// <summary>
		/// Builds the pgm_access.db path under the anti-virus folder; it does not check that the
		/// file exists.
		/// </summary>
		private static string GetDataBaseFilePath()
		{
			string folder = Common.Directories.GetAntiVirusFolder();

			return Path.Combine(folder, @"Databases\pgm_access.db");

		}



		/// <summary>
		/// Returns rules for one group with one UI value. When the file is missing and cannot be created, or any step
		/// throws, the error is logged and an empty or partly filled list comes back, so callers
		/// cannot tell a failure from no rules.
		/// </summary>
		private static List<ApplicationItem> _getAppControlListEx(Group groupID, int visibility)
		{
			List<ApplicationItem> appsItems = new List<ApplicationItem>();

			try
			{

				// Same path GetDataBaseFilePath returns, built inline.
				string dbFilePath = Path.Combine(Common.Directories.GetAntiVirusFolder(), @"Databases\pgm_access.db");

				if (!SQLiteDatabase.CreateIfMissing(dbFilePath))
				{
					Logger.Instance.Error("DB is missing: " + dbFilePath, false);

					return appsItems;
				}

				SQLiteDatabase db = new SQLiteDatabase(dbFilePath);

				// Example: AllowList with visibility 1 gives WHERE Groupid=1 AND UI =1; any other
				// group gives Groupid=2.
				string groupItemSQLClause = (groupID == Group.AllowList ? "Groupid=" + _allowedListID : "Groupid=" + _deniedListID);

				string itemsSelect = PA_SQL_SELECTAPPS_BYGROUP.Replace("$$group_where$$", groupItemSQLClause);

				itemsSelect = itemsSelect.Replace("$$ui$$", visibility.ToString());

				// No parameters are passed because both values are already in the text.
				DataTable result = db.GetDataTable(itemsSelect, null);

				// A null table becomes an exception so the catch below logs it and the empty list
				// is returned.
				if (result == null)
				{
					//log the problem
					throw new Exception("GetAppControlListEx db.GetDataTable returned null");
				}

				foreach (DataRow itemRow in result.Rows)
				{
					// The column order differs from the constructor's argument order: path (column
					// 3) is passed before checksum (column 2). Groupid holds the list ids, not the Group values.
					appsItems.Add(new ApplicationItem(Convert.ToInt32(itemRow[0]), Convert.ToString(itemRow[1]) == _allowedListID ? Group.AllowList : Group.DenyList, (string)itemRow[3], (string)itemRow[2], Convert.ToInt32(itemRow[4]), Convert.ToInt32(itemRow[5])));
				}

			}
			catch (Exception exception)
			{
				Logger.Instance.Error("Exception - " + exception.Message, false);
			}

			return appsItems;

		}
		#endregion


		#region Public methods

		/// <summary>
		/// return List of invisible apps by groupID
		/// </summary>
		public static List<ApplicationItem> GetInvisibleAppControlListEx(Group groupID)
		{
			return _getAppControlListEx(groupID, InVisiableAddedItem);
		}

		/// <summary>
		/// Returns a list of visible apps by groupID
		/// </summary>
		public static List<ApplicationItem> GetAppControlListEx(Group groupID)
		{
			return _getAppControlListEx(groupID, VisiableAddedItem);
		}


		/// <summary>
		/// Add app to control list 
		/// </summary>
		public static bool UpdateApplicationsEx(List<ApplicationItem> items)
		{
			try
			{

				string dbFilePath = GetDataBaseFilePath();

				if (!SQLiteDatabase.CreateIfMissing(dbFilePath))
				{
					Logger.Instance.Error("DB is missing: " + dbFilePath, false);

					return false;
				}

				SQLiteDatabase db = new SQLiteDatabase(dbFilePath);

				string sql_query = "";
				int result = 1;

				// One pair list is reused for every item and cleared after each statement, so no
				// values carry over from one item to the next.
				List<KeyValuePair<string, string>> queryVariables = new List<KeyValuePair<string, string>>();

				foreach (ApplicationItem item in items)
				{

					// ID -1 marks a new rule to insert; any other ID updates the row with that ID.
					if (item.ID == -1)
						sql_query = PA_SQL_INSERT;
					else
						sql_query = PA_SQL_UPDATE.Replace("$$id$$", item.ID.ToString());

					// The time is taken per item, so items in one call can get different
					// update_time values.
					int updateTime = Common.CommonHelper.DateTimeToTimeT(DateTime.Now);

					queryVariables.Add(new KeyValuePair<string, string>("$$groupid$$", item.GroupID == Group.AllowList ? _allowedListID : _deniedListID));

					queryVariables.Add(new KeyValuePair<string, string>("$$checksum$$", item.ApplicationCheckSum));

					queryVariables.Add(new KeyValuePair<string, string>("$$path$$", item.ApplicationPath));

					queryVariables.Add(new KeyValuePair<string, string>("$$ui$$", item.UI.ToString()));

					queryVariables.Add(new KeyValuePair<string, string>("$$engine$$", item.Engine.ToString()));

					queryVariables.Add(new KeyValuePair<string, string>("$$update_time$$", updateTime.ToString()));

					// A zero return for any item sets result to 0, but the loop goes on. Example:
					// with three items where the second returns 0, items one and three are still
					// written and the method returns false.
					if (db.ExecuteNonQueryWithParams(sql_query, queryVariables) == 0)
					{
						result = 0;
					}

					queryVariables.Clear();
				}

				// An empty list returns true, since result starts at 1.
				return (result != 0);
			}
			catch (Exception e)
			{
				// An exception mid-loop leaves the items already written in place and returns
				// false.
				Logger.Instance.Error("Exception - " + e.Message, false);
			}

			return false;

		}

		/// <summary>
		/// Delete application from control list
		/// </summary>
		public static bool DeleteApplicationEx(List<ApplicationItem> items)
		{
			List<KeyValuePair<string, string>> queryVariables = new List<KeyValuePair<string, string>>();

			// Starts true, so an empty list reports success; each item can only lower it.
			bool result = true;

			try
			{
				foreach (ApplicationItem item in items)
				{
					queryVariables.Clear();

					queryVariables.Add(new KeyValuePair<string, string>("@id", item.ID.ToString()));

					// The inner catch marks the failure and moves on, so one failing item does not
					// stop the deletes that follow.
					try
					{
						// A null return from the helper counts as failure for this item, and &
						// keeps any earlier failure.
						result &= (CommonDAL.ExecuteNonQueryWithParams(GetDataBaseFilePath(), PA_SQL_DELETE_ITEMS, queryVariables) != null ? true : false);
					}
					catch (Exception itemException)
					{
						result = false;
						Logger.Instance.Error("CleanKidsLogsOlderThan Error - " + itemException.Message, false);
					}

				}
			}
			catch (Exception e)
			{
				result = false;
				Logger.Instance.Error("CleanKidsLogsOlderThan Error - " + e.Message, false);
			}

			return (result);
		}

		/// <summary>
		/// Removes every rule with a nonzero UI value in one statement, keeping invisible rules.
		/// </summary>
		public static bool DeleteAllVisibleApplication()
		{
			List<KeyValuePair<string, string>> queryVariables = new List<KeyValuePair<string, string>>();

			bool result = true;

			try
			{
				result &= (CommonDAL.ExecuteNonQueryWithParams(GetDataBaseFilePath(), PA_SQL_DELETE_ALL_VISIBLE_ITEMS, null) != null ? true : false);

			}
			catch (Exception e)
			{
				result = false;
				Logger.Instance.Error("CleanKidsLogsOlderThan Error - " + e.Message, false);
			}

			return (result);
		}

		/// <summary>
		/// Find the path of the App using its checksum
		/// </summary>
		/// <param name="md5">The required checksum</param>
		/// <returns>The found App path or String.Empty</returns>
		public static string FindApplicationByChecksum(string md5)
		{
			string sAppPath = string.Empty;
			try
			{
				List<KeyValuePair<string, string>> queryVariables = new List<KeyValuePair<string, string>>();

				queryVariables.Add(new KeyValuePair<string, string>("$$checksum$$", md5));

				DataTable dt = CommonDAL.GetDataBaseTable(GetDataBaseFilePath(), PA_FIND_BY_CHECKSUM, queryVariables);

				// With several rows for one checksum, only the first row's path is returned. No
				// match, a null table or an error gives string.Empty.
				if (dt != null && dt.Rows.Count > 0)
				{
					sAppPath = dt.Rows[0][0].ToString();
				}
			}
			catch (Exception e)
			{
				Logger.Instance.Error("FindApplicationByChecksum Error - " + e.Message, false);
			}

			return (sAppPath);
		}

		/// <summary>
		/// Delete a rule by the App path
		/// </summary>
		/// <param name="appPath">The required App path</param>
		/// <returns>True if success, and false other wise</returns>
		public static bool DeleteAppByPath(string appPath)
		{
			bool bRetVal = false;
			try
			{
				List<KeyValuePair<string, string>> queryVariables = new List<KeyValuePair<string, string>>();

				// The path is matched exactly, so every row with this path is removed.
				queryVariables.Add(new KeyValuePair<string, string>("@path", appPath));

				// Any non-null return from the helper counts as success.
				bRetVal = CommonDAL.ExecuteNonQueryWithParams(GetDataBaseFilePath(), PA_DELETE_BY_APPPATH, queryVariables) != null ? true : false;

			}
			catch (Exception e)
			{
				Logger.Instance.Error("DeleteAppByPath Error, appPath:" + appPath + ", Error:" + e.Message, false);
			}

			return (bRetVal);
		}

		/// <summary>
		/// Gets the product protection status
		/// </summary>
		/// <returns></returns>
		public static string GetProtectionStatus()
		{
			string sStatus = string.Empty;
			try
			{

				// Reads the ProgramAccessStatus variable from the rules database;
				// SetProtectionStatus writes the same key.
				CommonDAL.GetVariable(GetDataBaseFilePath(), "ProgramAccessStatus", out sStatus);

			}
			catch (Exception exception)
			{
				Logger.Instance.Error("Exception - " + exception.Message, false);
			}

			return sStatus;
		}

		/// <summary>
		/// Sets the Benign application protection status
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static bool SetProtectionStatus(string value)
		{
			try
			{

				return CommonDAL.SetVariable(GetDataBaseFilePath(), "ProgramAccessStatus", value);

			}
			catch (Exception exception)
			{
				Logger.Instance.Error("Exception - " + exception.Message, false);
			}

			return false;
		}

		/// <summary>
		/// Get defualt action for unknown/undecided program
		/// </summary>
		/// <returns></returns>
		public static string GetDefaultAction()
		{
			string sRetVal = string.Empty;
			try
			{

				// Unknown programs and PUA programs each have their own key:
				// ProgramAccessDefaultAction here and ProgramAccessPUADefaultAction in
				// GetDefaultPUAAction.
				CommonDAL.GetVariable(GetDataBaseFilePath(), "ProgramAccessDefaultAction", out sRetVal);

			}
			catch (Exception exception)
			{
				Logger.Instance.Error("Exception - " + exception.Message, false);
			}

			return sRetVal;
		}

		/// <summary>
		/// Get defualt action for PUA programs
		/// </summary>
		/// <returns></returns>
		public static string GetDefaultPUAAction()
		{
			string sRetVal = string.Empty;

			try
			{

				CommonDAL.GetVariable(GetDataBaseFilePath(), "ProgramAccessPUADefaultAction", out sRetVal);

			}
			catch (Exception exception)
			{
				Logger.Instance.Error("Exception - " + exception.Message, false);
			}

			return sRetVal;
		}

		/// <summary>
		/// Set defualt action for unknown/undecided program
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static bool SetDefaultAction(string value)
		{
			try
			{

				return CommonDAL.SetVariable(GetDataBaseFilePath(), "ProgramAccessDefaultAction", value);

			}
			catch (Exception exception)
			{
				Logger.Instance.Error("Exception - " + exception.Message, false);
			}

			return false;
		}

		/// <summary>
		/// Runs against the Events table of AmReports.db, not the rules database. With MAX(time)
		/// and no GROUP BY, SQLite returns one row whose other columns come from the matching event
		/// with the largest time.
		/// </summary>
		private static string PA_SQL_GetLastProgramAccess = "SELECT Type, Subtype, ID, MAX(time) AS Time, MalwaresDetected, RowJsonData from Events where type = 'ProgramAccessScanner' and time >= @time";

		public static List<string> GetQuickReport(double lastDays)
		{
			List<string> retVal = new List<string>();

			try
			{
				// Example: lastDays 7 gives the time_t of the moment seven days ago; lastDays is a
				// double, so fractional days also work.
				int timeT = Common.CommonHelper.DateTimeToTimeT(DateTime.Now.AddDays(-lastDays));

				List<KeyValuePair<string, string>> queryVariables = new List<KeyValuePair<string, string>>();

				queryVariables.Add(new KeyValuePair<string, string>("@time", timeT.ToString()));

				string dbFilePath = System.IO.Path.Combine(Common.Directories.GetAntiVirusFolder(), @"Databases\AmReports.db");

				List<string> sqlQueryList = new List<string>();

				sqlQueryList.Add(PA_SQL_GetLastProgramAccess);

				// The helper fills retVal. On an exception, the list as it stands is returned
				// after logging.
				return CommonDAL.GetDataBaseTables(retVal, dbFilePath, sqlQueryList, queryVariables, 5);
			}
			catch (Exception exception)
			{
				Logger.Instance.Error("Exception - " + exception.Message, false);
			}

			return retVal;
		}

		#endregion
	}
}
