/*
 * Builds the grid's columns from parallel arrays, where index n of every array describes column n,
 * so each array needs at least columnName.Length entries. A format of "check" gives a check-box
 * column; any other value gives a text column, and a non-empty format is applied to its cells.
 */
using System.Collections.Generic;
using System.Windows.Forms;

public class DataGridViewFormating
{
    public void DataGridViewFormatting(System.Windows.Forms.DataGridView dataGridView,
                                        string[] columnName,
                                        string[] columnHeader,
                                        string[] columnFormat,
                                        int[] columnWidth,
                                        string[] columnAccessMode)
    {
        // Columns come only from the arrays below; bound data adds none of its own.
        dataGridView.AutoGenerateColumns = false;
        dataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        System.Windows.Forms.DataGridViewColumn[] columnsToView = new System.Windows.Forms.DataGridViewColumn[columnName.Length];

        int n = 0;//Индекс колонки
        int width = 0;//их ширина

        // The loop walks the still-empty array only so that it runs columnName.Length times; n is
        // the real index, and each slot is filled at the end of its pass.
        foreach (DataGridViewColumn col in columnsToView)
        {
            System.Windows.Forms.DataGridViewColumn newCol;
            if (columnFormat[n] == "check")
                newCol = new DataGridViewCheckBoxColumn();
            else
            {
                newCol = new DataGridViewTextBoxColumn();
                if (columnFormat[n] != "")
                {
                    newCol.DefaultCellStyle.Format = columnFormat[n];
                }
            }

            newCol.Name = columnName[n];
            newCol.HeaderText = columnHeader[n];
            // Zero width hides the column, which keeps a row's ArrayPointer in the grid without
            // showing it; a width below MinimumWidth would throw, so it is not set.
            if (columnWidth[n] == 0)
                newCol.Visible = false;
            else
                newCol.Width = columnWidth[n];
            width += columnWidth[n];
            // Only the exact string "r" makes a column read-only; an empty or any other value
            // leaves it editable.
            if (columnAccessMode[n] == "r")
                newCol.ReadOnly = true;
            newCol.Resizable = DataGridViewTriState.False;
            columnsToView[n] = newCol;
            ++n;
        }
        dataGridView.Columns.AddRange(columnsToView);
        dataGridView.AllowUserToResizeColumns = false;
        dataGridView.AllowUserToResizeRows = false;
    }
}
