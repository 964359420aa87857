// ABCD grading by turnover days: the days that the stock lasts at the average daily outbound.
// An item with no outbound has no turnover days and is graded D, as slow as it gets.
export function gradeItems(items) {
  return items.map(item => {
    const days = item.dailyOut > 0 ? Math.round(item.stock / item.dailyOut * 10) / 10 : null;
    const grade = days === null || days > 90 ? 'D' : days > 60 ? 'C' : days > 30 ? 'B' : 'A';
    return { ...item, days, grade };
  });
}
