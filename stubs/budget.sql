-- Stand-in for the ERP's budget tables: those that src/ reads, with just the columns it reads, and a
-- small sample budget (oid 1). Plain SQL for sqlite3: sqlite3 project.db < stubs/budget.sql
CREATE TABLE e_budget (oid int PRIMARY KEY);
CREATE TABLE fb_budget (oid int PRIMARY KEY);
CREATE TABLE EP_budgetItem (oid int PRIMARY KEY, EBudgetID int, WorkType int);
CREATE TABLE ED_budgetItem (oid int PRIMARY KEY, EBudgetID int);
CREATE TABLE fb_budgetItem (oid int PRIMARY KEY, Dscr nvarchar(500), rate float, uomID int, ParentObjectID int, LineType int, treeOrder int);
CREATE TABLE C_UOM (oid int PRIMARY KEY, cd nvarchar(10));

INSERT INTO e_budget VALUES (1);
INSERT INTO fb_budget VALUES (1);
INSERT INTO C_UOM VALUES (1, 'm3'), (2, 'm2'), (3, 'h');
-- oid, Dscr, rate, uomID, ParentObjectID, LineType (1 group; 0, 9, 10 count; 5 doesn't), treeOrder
INSERT INTO fb_budgetItem VALUES
  (101, 'Earthworks', NULL, NULL, NULL, 1, 1),
  (102, 'Excavation', 12.5, 1, 101, 0, 2),
  (103, 'Binding of the slab', 30, 2, 101, 0, 3),
  (104, 'Binding of the walls', 28, 2, 101, 0, 4),
  (105, 'Note on the earthworks', NULL, NULL, 101, 5, 5),
  (106, 'Fill from stock', 4, 1, 101, 0, 6),
  (107, 'Provisional sum', 500, NULL, NULL, 10, 7),
  (108, 'Daywork', 40, 3, NULL, 9, 8);
-- oid, EBudgetID, WorkType (4: materials on site; 3: a type with no label; 64: left out)
INSERT INTO EP_budgetItem VALUES (101, 1, 1), (102, 1, 1), (103, 1, 4), (104, 1, 3), (105, 1, 1), (106, 1, 64), (107, 1, 1);
INSERT INTO ED_budgetItem VALUES (108, 1);
