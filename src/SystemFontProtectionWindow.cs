/*
 * Builds a read-only window listing protected fonts, with per-category counts, explanatory text
 * and a search box that filters the grid. The header counts run over every font passed in. The
 * grid shows only Windows fonts and collections, sorted by protection category and then name. All
 * layout is built in code inside one DockPanel.
 */
using System.Windows;using System.Windows.Controls;using System.Windows.Media;

namespace FontHarbor;

public sealed class SystemFontProtectionWindow : Window {
    public SystemFontProtectionWindow(IReadOnlyList<FontItem> fonts) {
        Title="系统字体保护清单";Width=1060;Height=680;MinWidth=760;MinHeight=480;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        var root=new DockPanel{Margin=new Thickness(20)};Content=root;
        var header=new StackPanel{Margin=new Thickness(0,0,0,12)};DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);
        header.Children.Add(new TextBlock{Text="Windows 字体已自动保护",FontSize=20,Margin=new Thickness(0,0,0,8)});
        // Categories are matched as exact strings against SystemProtectionKind, so any other
        // spelling is counted nowhere. The last figure counts only collections that are not
        // Windows fonts.
        header.Children.Add(new TextBlock{Text=$"系统界面 {fonts.Count(f=>f.SystemProtectionKind=="系统界面")} · 语言支持 {fonts.Count(f=>f.SystemProtectionKind=="语言支持")} · Windows 预装兼容 {fonts.Count(f=>f.SystemProtectionKind=="Windows预装")} · 集合保护 {fonts.Count(f=>f.IsCollection&&!f.IsWindowsFont)}",TextWrapping=TextWrapping.Wrap});
        header.Children.Add(new TextBlock{Text="扫描和刷新字体时自动锁定，禁止在字港中删除；解锁所选只解除手动锁定。Windows 预装兼容字体不等于全部必需。",TextWrapping=TextWrapping.Wrap,Foreground=Brushes.SlateGray,Margin=new Thickness(0,8,0,0)});
        header.Children.Add(new TextBlock{Text="识别依据：系统级注册 + Windows Fonts 目录 + 官方文件名清单（含语言可选字体）；不将第三方系统级安装字体视为预装。",TextWrapping=TextWrapping.Wrap,Foreground=Brushes.SlateGray,FontSize=11,Margin=new Thickness(0,5,0,0)});
        var bottom=new StackPanel{Margin=new Thickness(0,10,0,0)};DockPanel.SetDock(bottom,Dock.Bottom);root.Children.Add(bottom);
        bottom.Children.Add(new TextBlock{Text="清单来源：https://learn.microsoft.com/en-us/typography/fonts/windows_11_font_list",FontSize=11,TextWrapping=TextWrapping.Wrap,Foreground=Brushes.SlateGray});
        // Added to the header after the text blocks, so it appears beneath them.
        var search=new TextBox{Margin=new Thickness(0,12,0,0),ToolTip="搜索字体名称、保护分类或原因"};header.Children.Add(search);
        // Sort keys: system interface 0, language support 1, Windows preinstalled 2, anything else
        // 3, with ties broken by display name. ToList snapshots the filtered fonts, so later
        // additions to the input list are not shown.
        var view=new System.Windows.Data.ListCollectionView(fonts.Where(f=>f.IsWindowsFont||f.IsCollection).OrderBy(f=>f.SystemProtectionKind switch{"系统界面"=>0,"语言支持"=>1,"Windows预装"=>2,_=>3}).ThenBy(f=>f.DisplayName).ToList());
        // A NaN row height lets rows grow to fit the wrapped reason and file text.
        var grid=new DataGrid{AutoGenerateColumns=false,IsReadOnly=true,ItemsSource=view,RowHeight=double.NaN,CanUserAddRows=false};
        grid.Columns.Add(new DataGridTextColumn{Header="字体名称",Binding=new System.Windows.Data.Binding(nameof(FontItem.DisplayName)),Width=new DataGridLength(2,DataGridLengthUnitType.Star)});
        grid.Columns.Add(new DataGridTextColumn{Header="保护状态",Binding=new System.Windows.Data.Binding(nameof(FontItem.ProtectionText)),Width=150});
        var wrap=new Style(typeof(TextBlock));wrap.Setters.Add(new Setter(TextBlock.TextWrappingProperty,TextWrapping.Wrap));wrap.Setters.Add(new Setter(TextBlock.MarginProperty,new Thickness(0,4,0,4)));
        grid.Columns.Add(new DataGridTextColumn{Header="锁定原因",Binding=new System.Windows.Data.Binding(nameof(FontItem.ProtectionReason)),Width=new DataGridLength(3,DataGridLengthUnitType.Star),ElementStyle=wrap});
        grid.Columns.Add(new DataGridTextColumn{Header="文件",Binding=new System.Windows.Data.Binding(nameof(FontItem.FilePath)),Width=new DataGridLength(2,DataGridLengthUnitType.Star),ElementStyle=wrap});
        // The grid is added last so the DockPanel fills the remaining space with it. Each
        // keystroke replaces the filter with a new trimmed query. An empty query matches every
        // row. File paths are not searched.
        root.Children.Add(grid);search.TextChanged+=(_,_)=>{var query=search.Text.Trim();view.Filter=value=>value is FontItem f&&(f.DisplayName.Contains(query,StringComparison.OrdinalIgnoreCase)||f.ProtectionText.Contains(query,StringComparison.OrdinalIgnoreCase)||f.ProtectionReason.Contains(query,StringComparison.OrdinalIgnoreCase));};
    }
}
