/*
 * Writes results, spreadsheet transcripts and raw text to files in the app cache directory and
 * returns each file's full path for sharing. JSON and raw text are encoded as UTF-8 here.
 * Spreadsheet bytes come as a memory stream from the injected ExcelStore and are copied out. A
 * file of the same name is overwritten.
 */
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

using MemoryStream = System.IO.MemoryStream;
using StreamWriter = System.IO.StreamWriter;
using SeekOrigin = System.IO.SeekOrigin;
using Path = System.IO.Path;
using FileSystem = Microsoft.Maui.Storage.FileSystem;
using FileStream = System.IO.FileStream;
using FileMode = System.IO.FileMode;
using FileAccess = System.IO.FileAccess;
using TraceTrainerNet8.Stores;


namespace TraceTrainerNet8.Services;


public class ExportService
{
	private readonly ExcelStore _excelStore;

	public ExportService(ExcelStore excelStore)
	{
		_excelStore = excelStore;
	}

	public async Task<string> GetJsonSharePathAsync<T>(T result, string fileName)
	{
		using var stream = new MemoryStream();
		var json = JsonSerializer.Serialize(result);
		using var writer = new StreamWriter(stream, Encoding.UTF8);
		// WriteLine adds a line terminator after the JSON. This StreamWriter with Encoding.UTF8
		// also writes a byte order mark first.
		writer.WriteLine(json);
		writer.Flush();
		// Writing leaves the position at the end, and CopyToAsync copies from the current
		// position, so without this rewind the file would be empty.
		stream.Seek(0, SeekOrigin.Begin);

		var file = Path.Combine(FileSystem.CacheDirectory, fileName);
		using var fileStream = new FileStream(file, FileMode.Create, FileAccess.Write);
		await stream.CopyToAsync(fileStream);
		return file;
	}

	public async Task<string> GetExcelTranscriptSharePathAsync<T>(T transcript, string[] includeImgUrl, string fileName)
	{
		var stream = await GetExcelTranscript(transcript, includeImgUrl);

		var file = Path.Combine(FileSystem.CacheDirectory, fileName);
		using var fileStream = new FileStream(file, FileMode.Create, FileAccess.Write);
		await stream.CopyToAsync(fileStream);
		stream.Dispose();
		return file;
	}

	public async Task<string> GetHidenRawSharePathAsync(string rawString, string fileName)
	{
		var file = Path.Combine(FileSystem.CacheDirectory, fileName);

		using (var fileStream = new FileStream(file, FileMode.Create, FileAccess.Write))
		{
			// Encoding.UTF8.GetBytes emits no byte order mark, unlike the JSON path.
			byte[] content = Encoding.UTF8.GetBytes(rawString);
			await fileStream.WriteAsync(content, 0, content.Length);
		}

		return file;
	}


	/// <summary>
	/// includeImgUrl defaults to null and is passed to ExcelStore unchanged.
	/// </summary>
	public async Task<MemoryStream> GetExcelTranscript<T>(T transcripts, string[] includeImgUrl = null)
	{
		return await _excelStore.GetExcelTranscript(transcripts, includeImgUrl);
	}
}
