/*
 * Runs NoteData as user 7 against the EncoreDatabase connection. Main sets the thread principal
 * from which DALBase takes UserID, and creates the notes table and the count_notes function. It
 * then adds two notes in one transaction, lists them and prints their count.
 */
using System;
using System.Data;
using System.Security.Principal;
using System.Threading;
using Encore.DataContainers.Security;
using Encore.SqlServer.Contract;

namespace Encore.Example
{
	/// <summary>
	/// A data class as an application writes one: the current user's notes.
	/// </summary>
	internal class NoteData : DALBase
	{
		public void Add(params string[] notes)
		{
			// The transaction is asked for on DBEncore, so each insert runs on that connection
			// inside the transaction begun just below.
			using (IDALTransaction dal = SqlFactory.GetObject<IDALTransaction>(DBEncore))
			{
				dal.BeginTransaction();
				foreach (string note in notes)
				{
					// A new command is made for each note, each binding the current UserID and
					// that note's text.
					ISqlCommandWrapper cmd = dal.CreateCommand(CommandType.Text, "insert into notes values (@user, @text)");
					cmd.AddInParameter("@user", SqlDbType.Int, UserID);
					cmd.AddInParameter("@text", SqlDbType.NVarChar, note);
					dal.ExecuteNonQuery(cmd);
				}
				dal.CommitTransaction();
			}
		}

		public DataTable List()
		{
			ISqlCommandWrapper cmd = DBEncore.CreateCommand(CommandType.Text, "select text from notes where user_id = @user");
			cmd.AddInParameter("@user", SqlDbType.Int, UserID);
			return DBEncore.GetDataTable(cmd);
		}

		public object Count()
		{
			ISqlCommandWrapper cmd = DBEncore.CreateCommand("count_notes");
			cmd.AddInParameter("@p_user", SqlDbType.Int, UserID);
			cmd.AddOutParameter("@total", SqlDbType.BigInt);
			DBEncore.ExecuteNonQuery(cmd);
			// @total is only read after ExecuteNonQuery, once the server has filled the output
			// parameter.
			return cmd.GetParameterValue("@total");
		}
	}

	internal static class Program
	{
		private static void Main()
		{
			// The stand-in hands statements to PostgreSQL, so the schema is written for it.
			Thread.CurrentPrincipal = new GenericPrincipal(new EncoreIdentity { Name = "ann", UserId = 7 }, null);
			ISqlDbConnection db = SqlFactory.GetObject<ISqlDbConnection>(ConnectionType.EncoreDatabase);
			// Truncating first means each run starts with no notes, so after the two inserts the
			// printed count is 2.
			db.ExecuteNonQuery(db.CreateCommand(CommandType.Text, "create table if not exists notes (user_id int, text text); truncate notes; "
				+ "create or replace function count_notes(p_user int, out total bigint) as 'select count(*) from notes where user_id = p_user' language sql"));
			NoteData notes = new NoteData();
			notes.Add("Call the lab", "Order supplies");
			foreach (DataRow row in notes.List().Rows)
			{
				Console.WriteLine(row["text"]);
			}
			Console.WriteLine("{0} notes for {1}", notes.Count(), Thread.CurrentPrincipal.Identity.Name);
		}
	}
}
