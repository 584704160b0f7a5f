-- The sample database of the example, the tests and the scheduler: a few related tables.
DROP TABLE IF EXISTS order_lines CASCADE;
DROP TABLE IF EXISTS orders CASCADE;
DROP TABLE IF EXISTS customers CASCADE;

CREATE TABLE customers
(
    customer_id integer PRIMARY KEY,
    name        varchar(100) NOT NULL,
    city        varchar(100),
    country     varchar(100),
    email       varchar(200),
    created     date
);

CREATE TABLE orders
(
    order_id    integer PRIMARY KEY,
    customer_id integer NOT NULL REFERENCES customers (customer_id),
    order_date  date NOT NULL,
    status      varchar(20),
    amount      numeric(12, 2) NOT NULL
);

CREATE TABLE order_lines
(
    line_no     integer PRIMARY KEY,
    order_id    integer NOT NULL REFERENCES orders (order_id),
    product     varchar(100) NOT NULL,
    quantity    integer NOT NULL,
    price       numeric(12, 2) NOT NULL
);

INSERT INTO customers VALUES
    (1, 'Alder Foods', 'Lyon', 'France', 'buyer@alder.example', '2023-02-01'),
    (2, 'Birch Tools', 'Leeds', 'United Kingdom', 'orders@birch.example', '2023-05-17'),
    (3, 'Cedar Books', 'Graz', 'Austria', 'shop@cedar.example', '2024-01-09'),
    (4, 'Dogwood Labs', 'Porto', 'Portugal', NULL, '2024-06-30');

INSERT INTO orders VALUES
    (101, 1, '2024-01-15', 'shipped', 250.00),
    (102, 1, '2024-02-03', 'shipped', 75.50),
    (103, 2, '2024-01-22', 'shipped', 1200.00),
    (104, 2, '2024-03-08', 'open', 310.25),
    (105, 3, '2024-02-14', 'shipped', 42.00),
    (106, 3, '2024-03-01', 'cancelled', 99.99),
    (107, 1, '2024-03-20', 'open', 18.75);

INSERT INTO order_lines VALUES
    (1, 101, 'Flour', 10, 20.00),
    (2, 101, 'Sugar', 5, 10.00),
    (3, 102, 'Salt', 15, 5.03),
    (4, 103, 'Hammer', 40, 30.00),
    (5, 104, 'Saw', 5, 62.05),
    (6, 105, 'Atlas', 2, 21.00),
    (7, 106, 'Novel', 1, 99.99),
    (8, 107, 'Yeast', 3, 6.25);

-- A view, read as a view data object.
CREATE OR REPLACE VIEW open_orders AS
    SELECT order_id, customer_id, order_date, amount FROM orders WHERE status = 'open';

-- A set-returning function used as a stored procedure data object (parameter: the minimum amount),
-- and one used as a function data object.
CREATE OR REPLACE FUNCTION orders_over(min_amount numeric)
    RETURNS TABLE (order_id integer, customer_id integer, amount numeric)
    LANGUAGE sql AS
$$ SELECT o.order_id, o.customer_id, o.amount FROM orders o WHERE o.amount >= min_amount ORDER BY o.order_id $$;

CREATE OR REPLACE FUNCTION customer_totals(min_total numeric)
    RETURNS TABLE (customer_id integer, total numeric)
    LANGUAGE sql AS
$$ SELECT o.customer_id, sum(o.amount) FROM orders o GROUP BY o.customer_id HAVING sum(o.amount) >= min_total $$;
