-- The MariaDB sample of the example and the tests: a table and a view over it.
DROP VIEW IF EXISTS big_products;
DROP TABLE IF EXISTS products;

CREATE TABLE products
(
    product_id integer PRIMARY KEY,
    name       varchar(100) NOT NULL,
    price      decimal(12, 2) NOT NULL
);

INSERT INTO products VALUES
    (1, 'Flour', 2.00),
    (2, 'Hammer', 30.00),
    (3, 'Saw', 62.05);

CREATE VIEW big_products AS SELECT product_id, name, price FROM products WHERE price >= 10;
