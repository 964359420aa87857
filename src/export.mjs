// Writes the kept grading as a workbook: the input columns, then turnover days and grade.
import ExcelJS from 'exceljs';
import { columns } from './excel.mjs';

export async function exportWorkbook(items) {
  const workbook = new ExcelJS.Workbook();
  const sheet = workbook.addWorksheet('ABCD定级');
  sheet.addRow([...Object.values(columns), '周转天数', '等级']);
  for (const item of items) sheet.addRow([...Object.keys(columns).map(key => item[key]), item.days, item.grade]);
  return Buffer.from(await workbook.xlsx.writeBuffer());
}
