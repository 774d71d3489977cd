/*
 * Orders ListView rows by their third column as whole numbers, largest first, parsing each cell's
 * text as a long.
 */
using System.Collections;
using System.Windows.Forms;


//http://stackoverflow.com/questions/3862958/how-to-sort-multiple-columns-in-listview-c-sharp


namespace DesktopReader
{
    class ListViewItemComparer : IComparer
    {
        public ListViewItemComparer()
        {

        }
        public ListViewItemComparer(int column)
        {

        }
        public int Compare(object x, object y)
        {            
            var itemX = (ListViewItem)x;
            var itemY = (ListViewItem)y;
            // Each cell's text must parse as a long; empty or non-numeric text makes long.Parse
            // throw.
            long valueX = long.Parse(itemX.SubItems[2].Text);
            long valueY = long.Parse(itemY.SubItems[2].Text);
            int result = 0;
            // Signs are inverted to sort descending: 10 against 3 returns -1, putting 10 first;
            // equal values return 0.
            if(valueX>valueY)
            {
                result = -1;
            }
            else if(valueX<valueY)
            {
                result = +1;
            }
            return result;
        }        
    }
}
