/*
 * Builds a legacy .xls workbook with NPOI HSSF, with one sheet named "transcript", from either a
 * single ExcelTranscript or a List<ExcelTranscript>. It can also place Base64 PNG images beside
 * the data, and it returns the serialized workbook in a MemoryStream rewound to the start. A
 * single transcript is laid out as stacked title/value row pairs. A list becomes one header row
 * plus one row per transcript, and both layouts cover the same 17 fields. All the synchronous NPOI
 * work runs inside Task.Run.
 */
using CommunityToolkit.Maui.Storage;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using TraceTrainerNet8.Models;

namespace TraceTrainerNet8.Stores
{
    public  class ExcelStore
    {
        /// <summary>
        /// 生成轨迹数据Excel表格流数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="data">单个或批量成绩单数据</param>
        /// <param name="includeImgUrl">Base64图片数据</param>
        /// <returns></returns>
        public async Task<MemoryStream> GetExcelTranscript<T>(T data, string[] includeImgUrl)
        {
            // A null data returns a stream holding no workbook bytes at all rather than an empty
            // .xls file, and includeImgUrl is then ignored.
            if (data == null)
            {
                return new MemoryStream();
            }
            // 组装表格流
            const string SHEET_NAME = "transcript";
            return await Task.Run(() =>
            {
                MemoryStream os = new MemoryStream();
                IWorkbook wb = new HSSFWorkbook();
                ISheet ws = wb.CreateSheet(SHEET_NAME);
                // NPOI row heights are in twips, which are 1/20 of a point, so 20 * 20 = 400 twips
                // gives 20-point rows; the default column width is counted in characters.
                ws.DefaultRowHeight = 20 * 20;
                ws.DefaultColumnWidth = 20;
                // currentIndex is the next row to create, and every CreateRow is followed by an
                // increment so the blocks never reuse a row.
                int currentIndex = 0;
                //单个导出
                if (data is ExcelTranscript)
                {
                    // The single-record layout writes titles on even rows and their values on the
                    // following odd row. Rows 0–1 hold the date, owner, history and map name in
                    // columns 0–3, and rows 2–9 hold three profile fields per pair. Rows 10–11
                    // hold only DecelerationCount, giving 12 rows and 4+3+3+3+3+1 = 17 fields.
                    ExcelTranscript item = data as ExcelTranscript;
                    #region 移动数据报表表头


                    // The ?. chains mean a missing HistoryProfile or field passes a null argument
                    // to SetCellValue instead of raising NullReferenceException at this point.
                    IRow row1 = ws.CreateRow(currentIndex);
                    row1.CreateCell(0).SetCellValue(item.StartDateFormat?.Title);
                    row1.CreateCell(1).SetCellValue(item.OwnerName?.Title);
                    row1.CreateCell(2).SetCellValue(item.HistoryName?.Title);
                    row1.CreateCell(3).SetCellValue(item.RecordMapName?.Title);
                    currentIndex++;

                    IRow row2 = ws.CreateRow(currentIndex);
                    row2.CreateCell(0).SetCellValue(item.StartDateFormat?.Value);
                    row2.CreateCell(1).SetCellValue(item.OwnerName?.Value);
                    row2.CreateCell(2).SetCellValue(item.HistoryName?.Value);
                    row2.CreateCell(3).SetCellValue(item.RecordMapName?.Value);
                    currentIndex++;

                    IRow row3 = ws.CreateRow(currentIndex);
                    row3.CreateCell(0).SetCellValue(item.HistoryProfile?.TotalDistance?.Title);
                    row3.CreateCell(1).SetCellValue(item.HistoryProfile?.SprintDistance?.Title);
                    row3.CreateCell(2).SetCellValue(item.HistoryProfile?.AttackDefencePer?.Title);
                    currentIndex++;

                    IRow row4 = ws.CreateRow(currentIndex);
                    row4.CreateCell(0).SetCellValue(item.HistoryProfile?.TotalDistance?.Value);
                    row4.CreateCell(1).SetCellValue(item.HistoryProfile?.SprintDistance?.Value);
                    row4.CreateCell(2).SetCellValue(item.HistoryProfile?.AttackDefencePer?.Value);
                    currentIndex++;

                    IRow row5 = ws.CreateRow(currentIndex);
                    row5.CreateCell(0).SetCellValue(item.HistoryProfile?.AverageSpeed?.Title);
                    row5.CreateCell(1).SetCellValue(item.HistoryProfile?.MaxSpeed?.Title);
                    row5.CreateCell(2).SetCellValue(item.HistoryProfile?.SprintTime?.Title);
                    currentIndex++;

                    IRow row6 = ws.CreateRow(currentIndex);
                    row6.CreateCell(0).SetCellValue(item.HistoryProfile?.AverageSpeed?.Value);
                    row6.CreateCell(1).SetCellValue(item.HistoryProfile?.MaxSpeed?.Value);
                    row6.CreateCell(2).SetCellValue(item.HistoryProfile?.SprintTime?.Value);
                    currentIndex++;

                    IRow row7 = ws.CreateRow(currentIndex);
                    row7.CreateCell(0).SetCellValue(item.HistoryProfile?.SprintCount?.Title);
                    row7.CreateCell(1).SetCellValue(item.HistoryProfile?.Caloric?.Title);
                    row7.CreateCell(2).SetCellValue(item.HistoryProfile?.PlayTime?.Title);
                    currentIndex++;

                    IRow row8 = ws.CreateRow(currentIndex);
                    row8.CreateCell(0).SetCellValue(item.HistoryProfile?.SprintCount?.Value);
                    row8.CreateCell(1).SetCellValue(item.HistoryProfile?.Caloric?.Value);
                    row8.CreateCell(2).SetCellValue(item.HistoryProfile?.PlayTime?.Value);
                    currentIndex++;

                    IRow row9 = ws.CreateRow(currentIndex);
                    row9.CreateCell(0).SetCellValue(item.HistoryProfile?.MaxAcceleration?.Title);
                    row9.CreateCell(1).SetCellValue(item.HistoryProfile?.MaxDeceleration?.Title);
                    row9.CreateCell(2).SetCellValue(item.HistoryProfile?.AccelerationCount?.Title);
                    currentIndex++;

                    IRow row10 = ws.CreateRow(currentIndex);
                    row10.CreateCell(0).SetCellValue(item.HistoryProfile?.MaxAcceleration?.Value);
                    row10.CreateCell(1).SetCellValue(item.HistoryProfile?.MaxDeceleration?.Value);
                    row10.CreateCell(2).SetCellValue(item.HistoryProfile?.AccelerationCount?.Value);
                    currentIndex++;

                    IRow row11 = ws.CreateRow(currentIndex);
                    row11.CreateCell(0).SetCellValue(item.HistoryProfile?.DecelerationCount?.Title);
                    currentIndex++;

                    IRow row12 = ws.CreateRow(currentIndex);
                    row12.CreateCell(0).SetCellValue(item.HistoryProfile?.DecelerationCount?.Value);
                    currentIndex++;

                    #endregion
                }
                else
                {
                    //批量导出
                    List<ExcelTranscript> items = data as List<ExcelTranscript>;
                    // Any T other than ExcelTranscript or List<ExcelTranscript>, such as an array,
                    // makes items null. An empty list also fails this test. In both cases the
                    // sheet gets no rows, although images are still added below.
                    if (items != null && items.Count > 0)
                    {
                        #region 移动数据报表表头
                        // Titles are read only from items[0], and other elements' Title values are
                        // never written. Columns 0–16 follow the same field order as the single
                        // layout read left to right and top to bottom.
                        ExcelTranscript item = items[0];
                        IRow headerRow = ws.CreateRow(currentIndex);
                        headerRow.CreateCell(0).SetCellValue(item.StartDateFormat?.Title);
                        headerRow.CreateCell(1).SetCellValue(item.OwnerName?.Title);
                        headerRow.CreateCell(2).SetCellValue(item.HistoryName?.Title);
                        headerRow.CreateCell(3).SetCellValue(item.RecordMapName?.Title);
                        headerRow.CreateCell(4).SetCellValue(item.HistoryProfile?.TotalDistance?.Title);
                        headerRow.CreateCell(5).SetCellValue(item.HistoryProfile?.SprintDistance?.Title);
                        headerRow.CreateCell(6).SetCellValue(item.HistoryProfile?.AttackDefencePer?.Title);
                        headerRow.CreateCell(7).SetCellValue(item.HistoryProfile?.AverageSpeed?.Title);
                        headerRow.CreateCell(8).SetCellValue(item.HistoryProfile?.MaxSpeed?.Title);
                        headerRow.CreateCell(9).SetCellValue(item.HistoryProfile?.SprintTime?.Title);
                        headerRow.CreateCell(10).SetCellValue(item.HistoryProfile?.SprintCount?.Title);
                        headerRow.CreateCell(11).SetCellValue(item.HistoryProfile?.Caloric?.Title);
                        headerRow.CreateCell(12).SetCellValue(item.HistoryProfile?.PlayTime?.Title);
                        headerRow.CreateCell(13).SetCellValue(item.HistoryProfile?.MaxAcceleration?.Title);
                        headerRow.CreateCell(14).SetCellValue(item.HistoryProfile?.MaxDeceleration?.Title);
                        headerRow.CreateCell(15).SetCellValue(item.HistoryProfile?.AccelerationCount?.Title);
                        headerRow.CreateCell(16).SetCellValue(item.HistoryProfile?.DecelerationCount?.Title);
                        currentIndex++;
                        #endregion
                        // Each transcript takes one row starting at row 1, so a list of 3 fills
                        // rows 1–3 beneath the header at row 0.
                        foreach (ExcelTranscript transcript in items)
                        {
                            IRow valueRow = ws.CreateRow(currentIndex);
                            valueRow.CreateCell(0).SetCellValue(transcript.StartDateFormat?.Value);
                            valueRow.CreateCell(1).SetCellValue(transcript.OwnerName?.Value);
                            valueRow.CreateCell(2).SetCellValue(transcript.HistoryName?.Value);
                            valueRow.CreateCell(3).SetCellValue(transcript.RecordMapName?.Value);
                            valueRow.CreateCell(4).SetCellValue(transcript.HistoryProfile?.TotalDistance?.Value);
                            valueRow.CreateCell(5).SetCellValue(transcript.HistoryProfile?.SprintDistance?.Value);
                            valueRow.CreateCell(6).SetCellValue(transcript.HistoryProfile?.AttackDefencePer?.Value);
                            valueRow.CreateCell(7).SetCellValue(transcript.HistoryProfile?.AverageSpeed?.Value);
                            valueRow.CreateCell(8).SetCellValue(transcript.HistoryProfile?.MaxSpeed?.Value);
                            valueRow.CreateCell(9).SetCellValue(transcript.HistoryProfile?.SprintTime?.Value);
                            valueRow.CreateCell(10).SetCellValue(transcript.HistoryProfile?.SprintCount?.Value);
                            valueRow.CreateCell(11).SetCellValue(transcript.HistoryProfile?.Caloric?.Value);
                            valueRow.CreateCell(12).SetCellValue(transcript.HistoryProfile?.PlayTime?.Value);
                            valueRow.CreateCell(13).SetCellValue(transcript.HistoryProfile?.MaxAcceleration?.Value);
                            valueRow.CreateCell(14).SetCellValue(transcript.HistoryProfile?.MaxDeceleration?.Value);
                            valueRow.CreateCell(15).SetCellValue(transcript.HistoryProfile?.AccelerationCount?.Value);
                            valueRow.CreateCell(16).SetCellValue(transcript.HistoryProfile?.DecelerationCount?.Value);
                            currentIndex++;
                        }
                    }
                }


                // Images are stacked in one strip. Each is anchored from column 5 to column 5 +
                // width = 7, and from row dataIndex to dataIndex + height, so three images span
                // rows 0–10, 10–20 and 20–30. These anchors do not depend on currentIndex or on
                // how many data rows were written.
                if (includeImgUrl != null && includeImgUrl.Length > 0)
                {
                    int dataIndex = 0;
                    int height = 10, column = 5;
                    int width = 2;
                    // Each entry must contain a comma, as in a data URL, and only the segment
                    // after the first comma is Base64-decoded. A missing comma or invalid Base64
                    // throws inside Task.Run, which faults the returned task.
                    foreach (var imgUrl in includeImgUrl)
                    {
                        //读取Base64图片数据流
                        using (var fileStream = new MemoryStream(Convert.FromBase64String(imgUrl.Split(',')[1])))
                        {
                            //把数据流转为字节数组
                            byte[] fileBuf = fileStream.ToArray();
                            // The bytes are registered as PNG whatever their real format.
                            // AddPicture returns the index that CreatePicture uses to link this
                            // anchor to the stored picture.
                            var pictureIdx = wb.AddPicture(fileBuf, PictureType.PNG);//进行读取转换为二进制，然后进行存放到我们的Excel中
                            var patriarch = ws.CreateDrawingPatriarch();
                            IClientAnchor anchor = wb.GetCreationHelper().CreateClientAnchor();       // 创建锚点，设置图片存放位置
                            //设置图片的行列位置
                            anchor.Col1 = column;
                            anchor.Row1 = dataIndex;
                            anchor.Col2 = column + width;
                            anchor.Row2 = dataIndex + height;
                            patriarch.CreatePicture(anchor, pictureIdx);
                        }
                        // dataIndex advances by height after each picture, so the next image
                        // starts on the row where this one ends.
                        dataIndex += height;
                    }
                }

                // The stream is rewound after writing so that a caller reading or copying it
                // starts at byte 0 and not at the end.
                wb.Write(os, false);
                os.Seek(0, SeekOrigin.Begin);
                return os;
            });
        }
    }

}
