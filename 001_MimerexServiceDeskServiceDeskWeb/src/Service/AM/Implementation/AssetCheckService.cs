/*
 * Moves the asset-check records of one asset pack between the repository and an .xlsx workbook
 * built with NPOI. ExportAsset loads the pack's records and fills Barcode from the identifier the
 * caller picks. It then writes a header row of model property names and one text row per record,
 * wraps them in a styled Excel table, and stamps the pack's export date. ImportAsset reads the
 * first sheet back and maps columns by the header text in row 0. For each dated row it either
 * updates an asset in the opened inventory or creates one, then stamps the import date. Three
 * private helpers turn single cells into a string, date or int and turn any error into null or 0.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ComponentModel;
using NPOI.SS.Util;
using System.Reflection;
using NPOI.XSSF.UserModel;
using NPOI.SS.UserModel;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using NPOI.OpenXmlFormats.Spreadsheet;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation
{
    public class AssetCheckService : IAssetCheckService
    {
        /// <summary>
        /// Each service instance creates its own repository; because the field is public, a caller
        /// can assign another IAssetCheckRepository.
        /// </summary>
        public IAssetCheckRepository assetCheckRepository = new AssetCheckRepository();

        /// <summary>
        /// Returns the workbook as a MemoryStream. The export date is written only after the
        /// workbook has been serialized, so a failure while building the sheet leaves the pack's
        /// export date untouched.
        /// </summary>
        public MemoryStream ExportAsset(int assetPackId, BarcodeValue barcode)
        {
            try
            {
                IWorkbook hssfworkbook = new XSSFWorkbook();
                XSSFSheet sheet1 = (XSSFSheet)hssfworkbook.CreateSheet("AssetCheck");

                IEnumerable<AssetCheckExportImportModel> assetCheckList = assetCheckRepository.GetAssetCheckInPack(assetPackId);
                List<AssetCheckExportImportModel> assetCheckListWithoutNull = new List<AssetCheckExportImportModel>();
                foreach (AssetCheckExportImportModel assetCheck in assetCheckList)
                {
                    // The chosen identifier overwrites Barcode. For a BarcodeValue outside these
                    // three cases, Barcode keeps whatever value the repository returned.
                    switch (barcode)
                    {
                        case BarcodeValue.InventoryNumber:
                            assetCheck.Barcode = assetCheck.InventoryNumber;
                            break;
                        case BarcodeValue.SerialNumber:
                            assetCheck.Barcode = assetCheck.SerialNumber;
                            break;
                        case BarcodeValue.AssetNumber:
                            assetCheck.Barcode = assetCheck.AssetNumber;
                            break;
                    }

                    // Records whose chosen identifier is null are left out of both the sheet and
                    // the table range, so every row count used later is the filtered count.
                    if (assetCheck.Barcode != null)
                    {
                        assetCheckListWithoutNull.Add(assetCheck);
                    }
                }

                int headerColumnPosition = 0;
                IRow headerRow = sheet1.CreateRow(0);
                ICreationHelper createHelper = hssfworkbook.GetCreationHelper();
                ICellStyle cellStyle = hssfworkbook.CreateCellStyle();

                // A single text-formatted style is shared by every header and content cell, so
                // Excel marks each cell as text, matching the string values written into them.
                ICellStyle cellStyleForString = hssfworkbook.CreateCellStyle();
                cellStyleForString.DataFormat = hssfworkbook.CreateDataFormat().GetFormat("text");
                // The header text is the model's property names, which is what ImportAsset later
                // looks up in row 0. Renaming a property therefore changes both the file layout
                // and the import mapping.
                foreach (PropertyInfo prop in typeof(AssetCheckExportImportModel).GetProperties())
                {
                    ICell headerCell = headerRow.CreateCell(headerColumnPosition, CellType.String);
                    headerCell.SetCellValue(prop.Name);
                    headerCell.CellStyle = cellStyleForString;
                    headerColumnPosition++;
                }

                // With no surviving records, only the header row is written and no table is
                // created.
                if (assetCheckListWithoutNull.Any())
                {
                    int rowPosition = 1;

                    foreach (AssetCheckExportImportModel assetCheck in assetCheckListWithoutNull)
                    {
                        IRow contentRow = sheet1.CreateRow(rowPosition);
                        headerColumnPosition = 0;
                        // Cells are filled in TypeDescriptor property order, with the column index
                        // counting from 0 as in the header loop. Convert.ToString turns a null
                        // property value into an empty string.
                        foreach (PropertyDescriptor descriptor in TypeDescriptor.GetProperties(assetCheck))
                        {
                            ICell contentCell = contentRow.CreateCell(headerColumnPosition, CellType.String);
                            contentCell.SetCellValue(Convert.ToString(descriptor.GetValue(assetCheck)));
                            contentCell.CellStyle = cellStyleForString; 
                            // Column width is recomputed after each cell is written, so each
                            // column ends up sized to its widest content.
                            sheet1.AutoSizeColumn(headerColumnPosition);
                            headerColumnPosition++;
                        }

                        rowPosition++;
                    }

                    // Reset so the table columns below get ids 1, 2, 3 and so on, in header order.
                    headerColumnPosition = 0;

                    XSSFTable xssfTable = sheet1.CreateTable();
                    xssfTable.DisplayName = "table";
                    CT_Table cttable = xssfTable.GetCTTable();
                    CT_TableStyleInfo tableStyle = new CT_TableStyleInfo();
                    // Built-in Excel table style with banded rows and no banded columns.
                    tableStyle.name = "TableStyleMedium9";
                    tableStyle.showColumnStripes = false;
                    tableStyle.showRowStripes = true;
                    cttable.tableStyleInfo = tableStyle;

                    Type type = typeof(AssetCheckExportImportModel);
                    // The range runs from the header at row 0 to the last data row at index Count,
                    // across every property column. With 3 records and a model of 14 properties,
                    // ref becomes A1:N4.
                    AreaReference reference = new AreaReference(new CellReference(0, 0), new CellReference(assetCheckListWithoutNull.Count(), type.GetProperties().Count() - 1));
                    cttable.@ref = reference.FormatAsString();

                    cttable.displayName = "table";
                    cttable.name = "table";
                    cttable.id = 1;
                    cttable.tableColumns = new CT_TableColumns();
                    cttable.tableColumns.tableColumn = new List<CT_TableColumn>();
                    foreach (PropertyInfo prop in typeof(AssetCheckExportImportModel).GetProperties())
                    {
                        CT_TableColumn tableColumn = new CT_TableColumn();
                        tableColumn.name = prop.Name;
                        tableColumn.id = (uint)(headerColumnPosition + 1);
                        cttable.tableColumns.tableColumn.Add(tableColumn);
                        headerColumnPosition++;
                    }
                    // An empty CT_AutoFilter adds filter drop-downs to the table header.
                    cttable.autoFilter = new CT_AutoFilter();
                }
                // Close runs after Write, so the caller receives a closed MemoryStream whose
                // buffer can still be read through ToArray.
                MemoryStream stream = new MemoryStream();
                hssfworkbook.Write(stream);
                stream.Close();

                assetCheckRepository.SetAssetPackExportDate(assetPackId);

                return stream;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// After the null check, any failure returns false instead of throwing, including an
        /// unreadable workbook. The import date is stamped only when every row has been processed.
        /// </summary>
        public bool ImportAsset(Stream file, int assetPackId)
        {
            if (file == null)
            {
                throw new ArgumentNullException("Parameter file cannot be NULL.");
            }

            try
            {
                // Only the first sheet is read, and the stream must hold the Open XML format that
                // XSSFWorkbook parses.
                IWorkbook workbook = new XSSFWorkbook(file);
                ISheet sheet = workbook.GetSheetAt(0);

                List<string> columnPosition = new List<string>();

                int numOfHeaders = typeof(AssetCheckExportImportModel).GetProperties().Count();

                for (int i = 0; i <= sheet.LastRowNum; i++)
                {
                    IRow row = sheet.GetRow(i);

                    // Missing rows and rows without cells are skipped, both for the header and for
                    // data.
                    if ((row != null) && row.Cells.Any())
                    {
                        // Row 0 supplies the column names, with list index equal to column index.
                        // Later lookups find a property's column by IndexOf on its header text, so
                        // the column order in the file does not matter.
                        if (i == 0)
                        {
                            for (int j = 0; j < row.LastCellNum; j++)
                            {
                                // A missing cell inside the header range makes GetCell return null
                                // here, which ends the import through the catch with false.
                                columnPosition.Add((row.GetCell(j)).ToString());
                            }
                        }
                        else
                        {
                            // Each field is read by its header name; a column absent from the file
                            // gives null, or 0 for ObjectId.
                            AssetCheckExportImportModel assetCheck = new AssetCheckExportImportModel()
                            {
                                Name = GetStringFromCell(row, columnPosition, "Name"),
                                Barcode = GetStringFromCell(row, columnPosition, "Barcode"),
                                InventoryNumber = GetStringFromCell(row, columnPosition, "InventoryNumber"),
                                AssetNumber = GetStringFromCell(row, columnPosition, "AssetNumber"),
                                SerialNumber = GetStringFromCell(row, columnPosition, "SerialNumber"),
                                User = GetStringFromCell(row, columnPosition, "User"),
                                UserEmployeeId = GetStringFromCell(row, columnPosition, "UserEmployeeId"),
                                Place = GetStringFromCell(row, columnPosition, "Place"),
                                Centre = GetStringFromCell(row, columnPosition, "Centre"),                                
                                NoteForAdministrator = GetStringFromCell(row, columnPosition, "NoteForAdministrator"),
                                Date = GetDateFromCell(row, columnPosition, "Date"),
                                Class = GetStringFromCell(row, columnPosition, "Class"),
                                ResponsibleUser = GetStringFromCell(row, columnPosition, "ResponsibleUser"),
                                ObjectId = GetIntFromCell(row, columnPosition, "ObjectId")
                            };

                            // Rows without a usable Date are ignored. A positive ObjectId updates
                            // the asset only while it is in the opened inventory and not yet
                            // checked. Any other ObjectId, including 0 from a blank or non-numeric
                            // cell, creates a new asset.
                            if (assetCheck.Date.HasValue)
                            {
                                if (assetCheck.ObjectId > 0)
                                {
                                    if (assetCheckRepository.IsAssetInOpenedInventoryAndNotChecked(assetCheck.ObjectId))
                                    {
                                        assetCheckRepository.UpdateAssetStateInOpenedInventory(assetCheck);
                                    }
                                }
                                else
                                {
                                    assetCheckRepository.CreateAssetInOpenedInventory(assetCheck);
                                }
                            }
                        }
                    }
                }
                  // Reached only when every row has gone through without an exception.
                  assetCheckRepository.SetAssetPackImportDate(assetPackId);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Resolves the column through the header list, where an absent header gives index -1. Any
        /// failure from that lookup, or a null cell, is caught and returned as null.
        /// </summary>
        private string GetStringFromCell(IRow rowContent, List<string> columnsPosition, string propertyName)
        {
            try
            {
                var cell = rowContent.GetCell(columnsPosition.IndexOf(propertyName));
                string cellContent;
                // Numeric cells become text with the current culture, so 12345 becomes "12345".
                // Other cell types go through StringCellValue, and if that throws the result is
                // null.
                if (cell.CellType == CellType.Numeric)
                {
                    cellContent = cell.NumericCellValue.ToString();
                }
                else
                {
                    cellContent = cell.StringCellValue;
                }
                
                // Empty text becomes null, so blank and missing cells look the same to callers.
                return string.IsNullOrEmpty(cellContent) ? null : cellContent;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// DateTime.MinValue is treated as no date, and any exception gives null. Either way
        /// ImportAsset then skips the row.
        /// </summary>
        private DateTime? GetDateFromCell(IRow rowContent, List<string> columnsPosition, string propertyName)
        {
            try
            {
                DateTime? propertyValue = rowContent.GetCell(columnsPosition.IndexOf(propertyName)).DateCellValue;
                if (propertyValue.HasValue)
                {
                    if (propertyValue.Value == DateTime.MinValue)
                    {
                        propertyValue = null;
                    }
                }
                return propertyValue;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Numeric cells are cast to int, dropping the fraction, so 12.9 becomes 12. Text cells
        /// must parse as an integer or give 0, and a missing column or cell also gives 0.
        /// </summary>
        private int GetIntFromCell(IRow rowContent, List<string> columnsPosition, string propertyName)
        {
            try
            {
                ICell cell = rowContent.GetCell(columnsPosition.IndexOf(propertyName));
                if (cell.CellType == CellType.Numeric)
                {
                    return (int)cell.NumericCellValue;
                }
                else
                {
                    return int.TryParse(cell.StringCellValue, out int result) ? result : 0;
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Passes the locale id straight to the repository.
        /// </summary>
        public IEnumerable<AssetCheckReason> GetLocalizedReasonList(int localeId)
        {
            return assetCheckRepository.GetLocalizedReasonList(localeId);
        }
    }
}
