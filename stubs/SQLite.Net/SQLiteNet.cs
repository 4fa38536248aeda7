// Stands in for SQLite.Net-PCL (SQLite.Net, SQLite.Net.Async, SQLite.Net.Interop): hands on to sqlite-net-pcl.
using System;
using System.Collections;
using System.Threading.Tasks;
using SQLite.Net.Interop;

namespace SQLite.Net.Interop
{
    public interface ISQLitePlatform
    {
    }
}

namespace SQLite.Net
{
    public class SQLiteConnectionString : global::SQLite.SQLiteConnectionString
    {
        public SQLiteConnectionString(string databasePath, bool storeDateTimeAsTicks) : base(databasePath, storeDateTimeAsTicks)
        {
        }
    }

    /// <summary>
    /// One SQLite connection on the database file; Lock() keeps other users out while held.
    /// </summary>
    public class SQLiteConnectionWithLock : global::SQLite.SQLiteConnectionWithLock
    {
        public SQLiteConnectionWithLock(ISQLitePlatform platform, SQLiteConnectionString connectionString) : base(connectionString)
        {
        }
    }
}

namespace SQLite.Net.Async
{
    /// <summary>
    /// Runs each call on the thread pool under the connection's lock.
    /// </summary>
    public class SQLiteAsyncConnection
    {
        private readonly Func<SQLiteConnectionWithLock> _connection;

        public SQLiteAsyncConnection(Func<SQLiteConnectionWithLock> connectionFunc)
        {
            _connection = connectionFunc;
        }

        private Task<T> RunAsync<T>(Func<SQLiteConnectionWithLock, T> action)
        {
            return Task.Run(() =>
            {
                var connection = _connection();
                using (connection.Lock())
                {
                    return action(connection);
                }
            });
        }

        public Task CreateTableAsync<T>() where T : new()
        {
            return RunAsync(c => c.CreateTable<T>());
        }

        public Task<int> InsertAsync(object item)
        {
            return RunAsync(c => c.Insert(item));
        }

        public Task<int> InsertOrReplaceAsync(object item)
        {
            return RunAsync(c => c.InsertOrReplace(item));
        }

        public Task<int> UpdateAsync(object item)
        {
            return RunAsync(c => c.Update(item));
        }

        public Task<int> UpdateAllAsync(IEnumerable items)
        {
            return RunAsync(c => c.UpdateAll(items));
        }

        public Task<int> DeleteAsync(object item)
        {
            return RunAsync(c => c.Delete(item));
        }

        public global::SQLite.AsyncTableQuery<T> Table<T>() where T : new()
        {
            return new global::SQLite.AsyncTableQuery<T>(_connection().Table<T>());
        }
    }
}

namespace SQLite.Net.Platform.XamarinAndroid
{
    /// <summary>
    /// The platform that the app registers for SQliteService; sqlite-net-pcl brings the native SQLite itself.
    /// </summary>
    public class SQLitePlatformAndroid : ISQLitePlatform
    {
    }
}
