/*
 * Stores the chat conversation in a local SQLite database and restores it. ChatHistoryItem is an
 * in-memory entry that can replay itself onto a HermesChatView. ChatHistoryRow is its table form:
 * speech keeps raw text and articles keep the ArticleItem as JSON. HistoryDatabase is a lazily
 * created singleton over one async connection that holds both the chat and newsfeed tables.
 */
using System;
using System.Threading.Tasks;
using ValtaNor.Core;
using SQLite;

namespace Hermes.Forms
{
	public class ChatHistoryItem
	{
		public ChatItemType Type { get; set; }
		public DateTime Date { get; set; }

		// UserSpeech and BotSpeech
		public string Text { get; set; }

		// BotArticle
		public ArticleItem Article { get; set; }

		public ChatHistoryItem()
		{
			Date = DateTime.Now;
		}

		/// <summary>
		/// Passes true as the second argument of every chat view call; bot speech and articles are
		/// awaited, and any other type adds nothing.
		/// </summary>
		public async Task Replay(HermesChatView chatView)
		{
			switch (Type) {
				case ChatItemType.SessionSeparator:
					chatView.AddSessionSeparator(Date, true);
					break;
				case ChatItemType.UserSpeech:
					chatView.AddUserSpeech(Text, true);
					break;
				case ChatItemType.BotSpeech:
					await chatView.AddBotSpeech(Text, true);
					break;
				case ChatItemType.BotArticle:
					await chatView.AddBotSpeech(Article, true);
					break;
			}
		}
	}

	public class ChatHistoryRow
	{
		/// <summary>
		/// Assigned by SQLite; ToItem copies it into the article's ChatHistoryId so later edits
		/// update this row.
		/// </summary>
		[PrimaryKey, AutoIncrement]
		public long Id { get; set; }
		public ChatItemType Type { get; set; }
		public DateTime Date { get; set; }
		public string Content { get; set; }

		/// <summary>
		/// Session separators leave Content null.
		/// </summary>
		public static ChatHistoryRow FromItem(ChatHistoryItem item)
		{
			ChatHistoryRow row = new ChatHistoryRow() {
				Type = item.Type,
				Date = item.Date,
			};
			switch (row.Type) {
				case ChatItemType.UserSpeech:
				case ChatItemType.BotSpeech:
					row.Content = item.Text;
					break;
				case ChatItemType.BotArticle:
					row.Content = ValtaNor.Core.JsonConvert.SerializeObject(item.Article);
					break;
			}
			return row;
		}

		/// <summary>
		/// Returns null for a type not listed. Article items also get the client and this row's id
		/// so their actions and Save work.
		/// </summary>
		public ChatHistoryItem ToItem(HermesClient hermesClient)
		{
			switch (Type) {
				case ChatItemType.SessionSeparator:
					return new ChatHistoryItem() {
						Type = Type,
						Date = Date,
					};
				case ChatItemType.UserSpeech:
				case ChatItemType.BotSpeech:
					return new ChatHistoryItem() {
						Type = Type,
						Date = Date,
						Text = Content,
					};
				case ChatItemType.BotArticle:
					ArticleItem articleItem = ValtaNor.Core.JsonConvert.DeserializeObject<ArticleItem>(Content);
					articleItem.HermesClient = hermesClient;
					articleItem.ChatHistoryId = Id;
					return new ChatHistoryItem() {
						Type = Type,
						Date = Date,
						Article = articleItem,
					};
			}
			return null;
		}

		/// <summary>
		/// Compares the calendar date with today in local time.
		/// </summary>
		public bool IsToday()
		{
			return Date.Date == DateTime.Today;
		}

		public override string ToString()
		{
			return $"[ChatHistoryRow: Id={Id}, Type={Type}, Date={Date}, Content={Content}]";
		}
	}

	public class HistoryDatabase
	{
		private static readonly string Tag = Log.CreateLogTag(typeof(HistoryDatabase));

		/// <summary>
		/// Can be set before Instance is first read to supply the path helper; otherwise it comes
		/// from the dependency service.
		/// </summary>
		public static IFileHelper FileHelper;

		private static Lazy<HistoryDatabase> _instance = new Lazy<HistoryDatabase>(() => {
			if (FileHelper == null) {
				FileHelper = Xamarin.Forms.DependencyService.Get<IFileHelper>();
			}
			return new HistoryDatabase(FileHelper.GetLocalFilePath("ChatHistorySQLite.db3"));
		});

		public static HistoryDatabase Instance => _instance.Value;

		private readonly SQLiteAsyncConnection Database;

		private HistoryDatabase(string dbPath)
		{
			// Creates the file if needed and opens it read-write with shared cache.
			Database = new SQLiteAsyncConnection(dbPath, SQLiteOpenFlags.Create | SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.SharedCache);
		}

		public async Task InitTables()
		{
			Log.Debug(Tag, "InitTables");
			await Database.CreateTableAsync<ChatHistoryRow>();
			await Database.CreateTableAsync<NewsfeedHistoryRow>();
		}

		public Task<long> GetLastInsertId()
		{
			return Database.ExecuteScalarAsync<long>("SELECT last_insert_rowid()");
		}

		public Task<System.Collections.Generic.List<ChatHistoryRow>> GetChatHistoryRows()
		{
			return Database.Table<ChatHistoryRow>().ToListAsync();
		}

		/// <summary>
		/// SQLite reads LIMIT ?, ? as offset then count: offset 20, count 10 returns rows 21 to 30,
		/// in whatever order SQLite yields without ORDER BY.
		/// </summary>
		public Task<System.Collections.Generic.List<ChatHistoryRow>> GetChatHistoryRows(long offset, long count)
		{
			Log.Debug(Tag, $"GetChatHistoryRows with offset={offset}, count={count}");
			return Database.QueryAsync<ChatHistoryRow>("SELECT * FROM ChatHistoryRow LIMIT ?, ?", offset, count);
		}

		/// <summary>
		/// Returns only article rows, those with an id above the given one.
		/// </summary>
		public Task<System.Collections.Generic.List<ChatHistoryRow>> GetChatHistoryAfter(long id)
		{
			return Database.QueryAsync<ChatHistoryRow>($"SELECT * FROM ChatHistoryRow WHERE Type = {(int)ChatItemType.BotArticle} AND Id > ?", id);
		}

		public Task<int> Insert(ChatHistoryRow item)
		{
			return Database.InsertAsync(item);
		}

		/// <summary>
		/// Counts rows, so it matches the highest Id only while ids run from 1 without gaps.
		/// </summary>
		public Task<int> GetChatHistoryMaxId()
		{
			return Database.Table<ChatHistoryRow>().CountAsync();
		}

		public Task<long> GetChatHistoryLastArticleId()
		{
			return Database.ExecuteScalarAsync<long>($"SELECT Id FROM ChatHistoryRow WHERE Type = {(int)ChatItemType.BotArticle} ORDER BY Id DESC LIMIT 1");
		}

		/// <summary>
		/// Newest row by Id, or null when the table is empty.
		/// </summary>
		public async Task<ChatHistoryRow> GetChatHistoryLastItem()
		{
			var items = await Database.QueryAsync<ChatHistoryRow>("SELECT * FROM ChatHistoryRow ORDER BY Id DESC LIMIT 1");
			return System.Linq.Enumerable.FirstOrDefault(items);
		}

		public Task UpdateChatHistory(long id, string content)
		{
			Log.Debug(Tag, $"UpdateChatHistory with id={id}, content={content}");
			// Reads synchronously through the underlying connection, while the update itself is
			// queued and returned.
			ChatHistoryRow row = Database.GetConnection().Table<ChatHistoryRow>().FirstOrDefault(i => i.Id == id);
			// An unknown id updates nothing and returns a completed task.
			if (row != null) {
				row.Content = content;
				return Database.UpdateAsync(row);
			}
			return Task.CompletedTask;
		}

		public async Task ClearChatHistory()
		{
			Log.Debug(Tag, "ClearChatHistory");
			// Blocks until the chat table is dropped, then InitTables recreates it; the newsfeed
			// table is left as it is.
			Database.DropTableAsync<ChatHistoryRow>().Wait();
			await InitTables();
		}

		public Task<System.Collections.Generic.List<NewsfeedHistoryRow>> GetNewsfeedHistoryRows()
		{
			return Database.Table<NewsfeedHistoryRow>().ToListAsync();
		}

		public Task<int> Insert(NewsfeedHistoryRow item)
		{
			return Database.InsertAsync(item);
		}

		public Task UpdateNewsfeedHistory(long id, string content)
		{
			Log.Debug(Tag, $"UpdateNewsfeedHistory with id={id}, content={content}");
			NewsfeedHistoryRow row = Database.GetConnection().Table<NewsfeedHistoryRow>().FirstOrDefault(i => i.Id == id);
			if (row != null) {
				row.Content = content;
				return Database.UpdateAsync(row);
			}
			return Task.CompletedTask;
		}

		public Task<int> DeleteNewsfeedHistory(long id)
		{
			Log.Debug(Tag, $"DeleteNewsfeedHistory with id={id}");
			return Database.ExecuteAsync("DELETE FROM NewsfeedHistoryRow WHERE Id=?", id);
		}

		public async Task ClearNewsfeedHistory()
		{
			Log.Debug(Tag, "ClearNewsfeedHistory");
			// Unlike ClearChatHistory, this keeps the table and deletes only its rows.
			await Database.ExecuteAsync("DELETE FROM NewsfeedHistoryRow");
		}
	}
}
