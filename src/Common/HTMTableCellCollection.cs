/*
 * Holds the cells of one table row and finds a cell either by display index, translated through
 * the column collection's GetIndex so header columns are skipped, or by column key.
 */
namespace QuaneVo.Api.Common
{
    public class HtmTableCellCollection : System.Collections.Generic.List<HtmTableCell>
    {
        public HtmTableRow Row;

        public HtmTableCellCollection(HtmTableRow row)
        {
            Row = row;
        }

        public HtmTableCell GetCell(int colIdx)
        {
            return this[Row.Rows.Table.Columns.GetIndex(colIdx)];
        }

        public HtmTableCell GetCell(string colKey)
        {
            foreach (HtmTableCell cell in this)
            {
                if (cell.Column.Key == colKey)
                    return cell;
            }
            return null;
        }
    }
}
