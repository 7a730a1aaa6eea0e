-- One short session of SPX minute closes (2024-01-02 09:30..09:35) for the example.
DELETE FROM index_data WHERE index_date = '2024-01-02';
INSERT INTO index_data (index_date, ms_of_day, index_value, index_open, index_close) VALUES
  ('2024-01-02', 34200000, 4740.00, 4742.00, 4740.00),
  ('2024-01-02', 34260000, 4744.00, 4740.00, 4744.00),
  ('2024-01-02', 34320000, 4745.00, 4744.00, 4745.00),
  ('2024-01-02', 34380000, 4741.00, 4745.00, 4741.00),
  ('2024-01-02', 34440000, 4739.00, 4741.00, 4739.00),
  ('2024-01-02', 34500000, 4746.00, 4739.00, 4746.00);
