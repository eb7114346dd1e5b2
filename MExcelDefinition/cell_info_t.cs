using MCOMObjectLib;

namespace MExcelDefinition {
    /// <summary>
    /// An event cell with the place it was read from: workbook, sheet, row and column.
    /// </summary>
    public struct cell_info_t {
        public string bookName;
        public string sheetName;
        public int row;
        public int col;
        public mcell_t cellInfo;

        public cell_info_t(string bookName, string sheetName, int row, int col, mcell_t cellInfo) {
            this.bookName = bookName;
            this.sheetName = sheetName;
            this.row = row;
            this.col = col;
            this.cellInfo = cellInfo;
        }
    }
}
