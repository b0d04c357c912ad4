using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Unity;

namespace CalroVex.Euphyllia.TokenViews.Example
{
    /// <summary>
    /// The token types; each has an image of its own in the view.
    /// </summary>
    public enum TokenType
    {
        File,
        Section,
        Paragraph
    }

    /// <summary>
    /// The example host: it loads the module and shows its TokenView over a TokenSource.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var source = new TokenSource(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.xml"));
            Application.Run(new Form { Text = "TokenView example", Controls = { CreateView(source) } });
        }

        /// <summary>
        /// Does what the host does: makes the module, resolves the view and sets it up.
        /// </summary>
        public static TokenView CreateView(TokenSource source)
        {
            var module = new Module<TokenType>(new UnityContainer());
            module.Initialize();
            var view = module.Container.Resolve<TokenView>();
            view.EnumType = typeof(TokenType);
            // Placeholder art: one plain coloured square per TokenType constant, in their order.
            var images = new ImageList();
            foreach (var color in new[] { Color.SteelBlue, Color.SeaGreen, Color.DarkOrange })
            {
                var square = new Bitmap(16, 16);
                using (var graphics = Graphics.FromImage(square))
                    graphics.Clear(color);
                images.Images.Add(square);
            }
            view.Images = images;
            view.Source = source;
            view.AllowDrop = true;
            view.Dock = DockStyle.Fill;
            return view;
        }
    }
}
