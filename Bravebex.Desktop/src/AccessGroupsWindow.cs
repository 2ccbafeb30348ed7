/*
 * Builds a window that lists the engine's access groups and wires buttons that create and delete
 * groups and add or remove members. Each action awaits its engine call and then ReloadAsync, which
 * rebuilds the group panel from scratch. The error label starts with the loading text; a failed
 * first load replaces it with the error code's text, and a successful reload clears it.
 */
using System.Windows;
using System.Windows.Controls;
using Qs.Client;

namespace Bravebex.Desktop;

/// <summary>The account's access groups: create and delete groups, add and remove members by user name.</summary>
sealed class AccessGroupsWindow : Window
{
    internal AccessGroupsWindow(Window owner, ClientEngine engine)
    {
        Owner = owner; Ui ui = new(() => engine.State.Culture); Style = (Style)Application.Current.FindResource(typeof(Window));
        // The height is capped at the work area, so a long group list scrolls inside the
        // ScrollViewer instead of growing past the screen.
        Title = ui.T("AccessGroups"); Width = 760; Height = 700; MaxHeight = SystemParameters.WorkArea.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        StackPanel content = new() { Margin = new(24) }, groups = new();
        Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var name = SharingUi.Input("", 100); var error = ui.Label("Loading");
        content.Children.Add(ui.Label("AccessGroupsHelp")); SharingUi.Field(content, ui, "GroupName", name);
        // The name box is cleared only after the create call returns, so a failed create keeps the
        // typed name.
        content.Children.Add(ui.Button("CreateGroup", async () => { await engine.CreateAccessGroupAsync(name.Text.Trim()); name.Clear(); await ReloadAsync(); }));
        content.Children.Add(error); content.Children.Add(groups);
        Loaded += async (_, _) => { try { await ReloadAsync(); } catch (Exception ex) { error.Text = ui.T(ClientEngine.Code(ex)); } };

        // Every change reloads the groups, so the rows always show what the coordinator holds.
        async Task ReloadAsync()
        {
            var list = await engine.GetAccessGroupsAsync();
            // The old rows and the error stay until a list arrives, so a failed reload leaves the
            // previous groups shown.
            groups.Children.Clear(); error.Text = "";
            if (list.Count == 0) groups.Children.Add(ui.Label("AccessGroupsEmpty"));
            foreach (var group in list)
            {
                groups.Children.Add(new TextBlock { Text = group.Name, FontWeight = FontWeights.SemiBold, FontSize = 16, Margin = new(0, 16, 0, 4) });
                foreach (var person in group.Members)
                    groups.Children.Add(Ui.Flow(new TextBlock { Text = person.UserName, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 12, 0) },
                        ui.Button("Remove", async () => { await engine.RemoveAccessGroupMemberAsync(group.Id, person.Id!); await ReloadAsync(); })));
                // Each group gets its own user-name box, which only that group's AddUser button
                // reads.
                var member = SharingUi.Input("", 12); member.Width = 220;
                groups.Children.Add(Ui.Flow(ui.Field("UserName", member),
                    ui.Button("AddUser", async () => { await engine.AddAccessGroupMemberAsync(group.Id, member.Text.Trim()); await ReloadAsync(); }),
                    ui.Button("DeleteGroup", async () =>
                    {
                        // No is the default button, and any answer but Yes returns before the
                        // delete.
                        if (MessageBox.Show(this, ui.T("DeleteGroupConfirm") + "\n\n" + group.Name, "QuickShare", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                        await engine.DeleteAccessGroupAsync(group.Id); await ReloadAsync();
                    })));
            }
        }
    }
}
