// Stand-in for the maker's interface assembly CalroVex.PublicInterfaces, which can't be had here:
// only the declarations that TokenView calls. The host hands in the class that implements them.

namespace CalroVex.PublicInterfaces.Reports.Model.Enums
{
    public enum DragEventTypes
    {
        DragEnter,
        DragOver,
        DragDrop
    }
}

namespace CalroVex.PublicInterfaces.Core.Interfaces
{
    public interface ISelectable<T>
    {
        void Select(T item);
    }
}

namespace CalroVex.PublicInterfaces.Tokens.Interfaces
{
    public interface IRequestContext<T>
    {
        bool RequestContextMenu(T item);

        void RequestRemove(T item);
    }
}

namespace CalroVex.PublicInterfaces.Utils.Interfaces
{
    public interface IRequestRaiseEvent<TEvent, TArgs>
    {
        void RequestRaiseEvent(TEvent type, TArgs args);
    }
}
