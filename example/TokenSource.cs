using System;
using System.Data;
using System.Windows.Forms;
using CalroVex.PublicInterfaces.Core.Interfaces;
using CalroVex.PublicInterfaces.Reports.Model.Enums;
using CalroVex.PublicInterfaces.Tokens.Interfaces;
using CalroVex.PublicInterfaces.Utils.Interfaces;

namespace CalroVex.Euphyllia.TokenViews.Example
{
    /// <summary>
    /// The files (Master) and their tokens (Detail) that the view shows; it answers the view's
    /// requests and writes each one to standard output. Its rows come from an XML file.
    /// </summary>
    public class TokenSource : DataSet, ISelectable<long>, IRequestContext<long>, IRequestRaiseEvent<DragEventTypes, object>
    {
        public TokenSource(string file)
        {
            DataSetName = "Tokens";
            var master = Tables.Add("Master");
            var detail = Tables.Add("Detail");
            foreach (var table in new[] { master, detail })
            {
                table.PrimaryKey = new[] { table.Columns.Add("Id", typeof(long)) };
                table.Columns.Add("Text", typeof(string));
                table.Columns.Add("ElementType", typeof(string));
                table.Columns.Add("IsVisible", typeof(bool)).DefaultValue = true;
            }
            // Both relations cascade deletes, so a removed file takes its tokens with it.
            Relations.Add("DetailToMaster", master.Columns["Id"], detail.Columns.Add("MasterId", typeof(long)));
            Relations.Add("DetailToDetail", detail.Columns["Id"], detail.Columns.Add("ParentId", typeof(long)));
            ReadXml(file);
            // Mono's ReadXml leaves a missing IsVisible DBNull instead of the column's default.
            foreach (DataTable table in Tables)
            {
                foreach (DataRow row in table.Rows)
                {
                    if (row.IsNull("IsVisible"))
                        row["IsVisible"] = true;
                }
            }
        }

        public void Select(long id) => Console.WriteLine($"Select {id}");

        public bool RequestContextMenu(long id)
        {
            Console.WriteLine($"RequestContextMenu {id}");
            return Tables["Master"].Rows.Find(id) != null;
        }

        public void RequestRemove(long id)
        {
            Console.WriteLine($"RequestRemove {id}");
            Tables["Master"].Rows.Find(id)?.Delete();
        }

        public void RequestRaiseEvent(DragEventTypes type, object args)
        {
            var e = (DragEventArgs)args;
            var id = e.Data.GetData(typeof(long));
            Console.WriteLine($"RequestRaiseEvent {type} {id}".TrimEnd());
            if (id != null && type != DragEventTypes.DragDrop)
                e.Effect = DragDropEffects.Copy;
        }
    }
}
