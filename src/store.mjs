// Keeps the latest grading in a SQLite file in the tool's data folder, so it outlives the service.
import Database from 'better-sqlite3';
import path from 'node:path';

export function openStore(home) {
  const db = new Database(path.join(home, 'inventory.db'));
  db.exec('CREATE TABLE IF NOT EXISTS grading (seq INTEGER PRIMARY KEY, code TEXT, name TEXT, stock REAL, daily_out REAL, days REAL, grade TEXT)');
  const insert = db.prepare('INSERT INTO grading (code, name, stock, daily_out, days, grade) VALUES (@code, @name, @stock, @dailyOut, @days, @grade)');
  const list = db.prepare('SELECT code, name, stock, daily_out AS dailyOut, days, grade FROM grading ORDER BY seq');
  return {
    // One transaction, so a failed import leaves the kept grading as it was.
    save: db.transaction(items => {
      db.exec('DELETE FROM grading');
      for (const item of items) insert.run(item);
    }),
    load: () => list.all(),
  };
}
