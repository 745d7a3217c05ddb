using System;
using System.Collections.Generic;

namespace GalviNix.Legacy.Data
{
    /// <summary>
    /// Local order store (SQLite): orders and their lines, open orders for the kitchen and
    /// takeaway screens, payments and the totals a Z closing reads.
    /// </summary>
    public static class Store
    {
        /// <summary>False when no SQLite provider loaded; the screens then say so.</summary>
        public static bool On { get { return Sql.On; } }

        public static void Init()
        {
            if (!On) return;
            Sql.Exec("CREATE TABLE IF NOT EXISTS orders (id TEXT PRIMARY KEY, type TEXT, table_id TEXT, customer_name TEXT, source TEXT, " +
                     "status TEXT, created_at TEXT, cash REAL, card REAL, other REAL, paid_at TEXT)");
            Sql.Exec("CREATE TABLE IF NOT EXISTS order_items (id INTEGER PRIMARY KEY AUTOINCREMENT, order_id TEXT, product_id TEXT, " +
                     "name TEXT, qty REAL, unit_price REAL)");
        }

        public static string CreateOrder(string type, string tableId, string customerName, string source)
        {
            string id = Guid.NewGuid().ToString("N");
            Sql.Exec("INSERT INTO orders (id, type, table_id, customer_name, source, status, created_at) VALUES (@p0, @p1, @p2, @p3, @p4, 'open', @p5)",
                id, type, tableId, customerName, source, DateTime.Now.ToString("s"));
            return id;
        }

        public static void AddItem(string orderId, string productId, string name, double qty, double unitPrice)
        {
            Sql.Exec("INSERT INTO order_items (order_id, product_id, name, qty, unit_price) VALUES (@p0, @p1, @p2, @p3, @p4)",
                orderId, productId, name, qty, unitPrice);
        }

        public static List<Dictionary<string, object>> Items(string orderId)
        {
            return Sql.Query("SELECT product_id, name, qty, unit_price FROM order_items WHERE order_id = @p0 ORDER BY id", orderId);
        }

        /// <summary>Open orders, oldest first, each with the sum of its lines as total.</summary>
        public static List<Dictionary<string, object>> OpenOrders()
        {
            return Sql.Query("SELECT o.id, o.type, o.table_id, o.customer_name, o.source, o.created_at, " +
                             "(SELECT IFNULL(SUM(i.qty * i.unit_price), 0) FROM order_items i WHERE i.order_id = o.id) AS total " +
                             "FROM orders o WHERE o.status = 'open' ORDER BY o.created_at, o.rowid");
        }

        /// <summary>The table's most recent unpaid order ('open', or 'ready' after the kitchen), or null.</summary>
        public static string UnpaidTableOrder(string tableId)
        {
            var rows = Sql.Query("SELECT id FROM orders WHERE table_id = @p0 AND status IN ('open', 'ready') ORDER BY created_at DESC, rowid DESC LIMIT 1", tableId);
            return rows.Count > 0 ? rows[0]["id"].ToString() : null;
        }

        public static void SetOrderStatus(string id, string status)
        {
            Sql.Exec("UPDATE orders SET status = @p1 WHERE id = @p0", id, status);
        }

        /// <summary>Settles an order: the amounts by media, the payment time, status closed.</summary>
        public static void RecordPayment(string orderId, decimal cash, decimal card, decimal other)
        {
            Sql.Exec("UPDATE orders SET cash = @p1, card = @p2, other = @p3, paid_at = @p4, status = 'closed' WHERE id = @p0",
                orderId, (double)cash, (double)card, (double)other, DateTime.Now.ToString("s"));
        }

        /// <summary>
        /// Totals of the orders paid at or after `from`: ticket count, sales (positive tickets),
        /// refunds (negative tickets, as a positive amount), total = sales - refunds, and each media.
        /// </summary>
        public static Dictionary<string, object> TotalsSince(string from)
        {
            var rows = Sql.Query("SELECT COUNT(*) AS count, " +
                                 "IFNULL(SUM(CASE WHEN t > 0 THEN t ELSE 0 END), 0) AS sales, " +
                                 "IFNULL(SUM(CASE WHEN t < 0 THEN -t ELSE 0 END), 0) AS refunds, " +
                                 "IFNULL(SUM(t), 0) AS total, IFNULL(SUM(cash), 0) AS cash, IFNULL(SUM(card), 0) AS card, IFNULL(SUM(other), 0) AS other " +
                                 "FROM (SELECT IFNULL(cash, 0) AS cash, IFNULL(card, 0) AS card, IFNULL(other, 0) AS other, " +
                                 "IFNULL(cash, 0) + IFNULL(card, 0) + IFNULL(other, 0) AS t FROM orders WHERE paid_at >= @p0)", from);
            return rows[0];
        }
    }
}
