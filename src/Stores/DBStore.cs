/*
 * Stores and reads typed records in one LiteDB file under the user's local application data
 * folder, in collections named by the TABLE_ constants. Every instance shares one static database
 * handle. Each method runs its synchronous LiteDB call on the thread pool through Task.Run, and
 * the methods that write commit afterward.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LiteDB;

namespace TraceTrainerNet8.Stores;

public class DBStore : IDBStore
{

    private const string DB_NAME = "TT.db";

    public const string TABLE_TTRESULT = "TTResult";
    public const string TABLE_MEMBER = "Member";
    public const string TABLE_MAPINFO = "MapInfo";
    public const string TABLE_DEVICE = "Device";

    static readonly string DB_PATH = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        DB_NAME
    );

    /// <summary>
    /// Opened during static initialization, so if the file cannot be opened the error shows up on
    /// first use of the type.
    /// </summary>
    static LiteDatabase db = new(DB_PATH);

    public async Task InitAsync()
    {
        await Task.Run(() =>
        {
            
        });
    }

    public async Task<int> InsertAsync<T>(T config, string dbName)
    {
        return await Task.Run(() =>
        {
            var id = db.GetCollection<T>(dbName).Insert(config);
            db.Commit();
            return id;
        });
    }

    public async Task<bool> DeleteByIdAsync<T>(string dbName, int id)
    {
        return await Task.Run(() =>
        {
            var b = db.GetCollection<T>(dbName).Delete(id);
            db.Commit();
            return b;
        });
    }

    public async Task<T> SelectAsync<T>(string dbName, int id)
    {
        return await Task.Run(() =>
        {
            return db.GetCollection<T>(dbName).FindById(id);
        });
    }

    public async Task<T> SelectAsync<T>(string dbName, string colName, string data)
    {
        return await Task.Run(() =>
        {
            // Query.Contains matches a substring of the named field, so data "ab" matches a value
            // "xabc". Only the first match is returned, or null when none matches.
            return db.GetCollection<T>(dbName).FindOne(Query.Contains(colName, data));
        });
    }

    public async Task<List<T>> SelectsAsync<T>(string dbName)
    {
        return await Task.Run(() =>
        {
            return db.GetCollection<T>(dbName).FindAll().ToList();
        });
    }

    public async Task UpdateAsync<T>(T config, string dbName, int id = 0)
    {
        await Task.Run(() =>
        {
            // With an id of 0, LiteDB takes the id from the record itself. Any other id replaces
            // the document stored under that id.
            if (id == 0)
                db.GetCollection<T>(dbName).Update(config);
            else
                db.GetCollection<T>(dbName).Update(id, config);
            db.Commit();
        });
    }

    public async Task<string> GetRawJson(string dbName, string colName, int id)
    {
        return (await Task.Run(() =>
        {
            // The untyped collection returns a BsonDocument, and ToString turns it into JSON. A
            // missing id yields null.
            return db.GetCollection(dbName).FindById(id);
        }))?.ToString();
    }
}
