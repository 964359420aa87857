// Reads the inventory items of an uploaded workbook: the first worksheet, headers in row 1.
import ExcelJS from 'exceljs';

// The input columns, found by their header wherever they stand in row 1.
export const columns = { code: '物料编码', name: '物料名称', stock: '库存数量', dailyOut: '日均出库量' };

export async function readInventory(buffer) {
  const workbook = new ExcelJS.Workbook();
  try {
    await workbook.xlsx.load(buffer);
  } catch {
    throw new Error('无法读取该文件，请选择 Excel 工作簿（.xlsx）。');
  }
  const sheet = workbook.worksheets[0];
  if (!sheet) throw new Error('工作簿中没有工作表。');
  const found = {};
  sheet.getRow(1).eachCell((cell, col) => { found[cell.text.trim()] = col; });
  for (const title of Object.values(columns)) {
    if (!found[title]) throw new Error('缺少列：' + title);
  }
  const items = [];
  sheet.eachRow((row, rowNumber) => {
    const text = key => row.getCell(found[columns[key]]).text.trim();
    // Rows without a code are blank or notes, not items.
    if (rowNumber === 1 || !text('code')) return;
    items.push({ code: text('code'), name: text('name'), stock: Number(text('stock')) || 0, dailyOut: Number(text('dailyOut')) || 0 });
  });
  return items;
}
