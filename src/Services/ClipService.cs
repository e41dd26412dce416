/*
 * Reads map information from the clipboard. Text that starts with GlobalData.HEADER_MAPINFO has
 * that prefix removed, is decrypted with AESHexUtil.Decrypt and is parsed as MapInfo JSON. Any
 * other text is handed to ClipUtil.ConvertMapInfo.
 */
using TraceTrainerNet8.Commons;
using static TraceTrainerNet8.Commons.MetaData;
using TraceTrainerNet8.Exceptions;
using TraceTrainerNet8.Models;

namespace TraceTrainerNet8.Services
{
    public class ClipService
    {
        public ClipService()
        {
           
        }

        public async Task<MapInfo> GetMapInfoByClip()
        {
            if (Clipboard.Default.HasText)
            {
                string str = await Clipboard.Default.GetTextAsync();
                MapInfo mapInfo;
                if (str.StartsWith(GlobalData.HEADER_MAPINFO))
                {
                    str = str.Substring(GlobalData.HEADER_MAPINFO.Length);
                    string jsonStr = AESHexUtil.Decrypt(str);
                    // Only a null deserialization result is mapped to 剪贴板数据错误 here.
                    mapInfo = System.Text.Json.JsonSerializer.Deserialize<MapInfo>(jsonStr) 
                        ?? throw new OperationCodeException(OperationCode.剪贴板数据错误);
                }
                else 
                { 
                    mapInfo = ClipUtil.ConvertMapInfo(str);
                }
                // The clipboard is cleared only after parsing has succeeded, so if parsing throws
                // the text stays on the clipboard.
                await Clipboard.Default.SetTextAsync(null);
                return mapInfo;
            }
            else
            {
                throw new OperationCodeException(OperationCode.剪贴板无数据);
            }
        }
    }
}
