/*
 * Async store contract addressed by collection name (dbName) and int id; items can also be read by
 * a column name and string value, as a full list, or as one column's raw JSON.
 */
namespace TraceTrainerNet8.Stores
{
    /// <summary>
    /// 用LiteDB 作为本地数据库
    /// </summary>
    public interface IDBStore
    {
        Task InitAsync();
        Task<int> InsertAsync<T>(T config, string dbName);
        Task<bool> DeleteByIdAsync<T>(string dbName, int id);
        Task UpdateAsync<T>(T config, string dbName, int id = 0);

        Task<T> SelectAsync<T>(string dbName, int id);
        Task<T> SelectAsync<T>(string dbName, string colName, string data);
        Task<List<T>> SelectsAsync<T>(string dbName);
        Task<string> GetRawJson(string dbName, string colName, int id);
    }
}
