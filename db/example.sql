-- A small example: two fee transaction types with their setups, and five transactions of which four
-- need a journal. Handler keys of 1 or less count as not configured.
INSERT INTO FEETYPE VALUES (1, 'PERMIT'), (2, 'LICENCE');
INSERT INTO FEETYPEVERSION VALUES (1, 1), (2, 2);
INSERT INTO FEE VALUES (1, 1), (2, 2);
INSERT INTO BUDGETNUMBER VALUES (10, 'REV-PERMIT'), (11, 'REV-LICENCE'), (20, 'CASH');
INSERT INTO ACCOUNTINGPERIOD VALUES (2026, 1, '2026-01-01', '2026-01-31'), (2026, 2, '2026-02-01', '2026-02-28');
INSERT INTO EVENTHANDLER VALUES (2, 'Fee revenue', 'REV-{Code}'), (3, 'Cash', 'CASH');
INSERT INTO JOURNALSETUP VALUES (1, 'Charge', 2, 3), (2, 'Refund', 3, 2);
INSERT INTO APTRN VALUES
    (1, 'Charge', '2026-01-05 09:30:00', 'clerk', 120.00, 1, 1),
    (2, 'Charge', '2026-01-20 11:00:00', 'clerk', 80.00, 2, NULL),
    (3, 'Refund', '2026-01-31 16:45:00', 'clerk', -12.50, 1, 1),
    (4, 'Charge', '2026-02-01 08:00:00', '', 45.25, 2, 1),
    (5, 'Refund', '2026-02-28 23:59:00', 'cashier', -30.00, 2, 1);
