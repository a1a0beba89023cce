/*
 * Adds one tab to AutoCAD's ribbon as soon as it is constructed. The tab title also serves as the
 * tab's id and as its single panel's title, and the panel gets one text button per command entry,
 * in list order. Every button uses the private handler, which sends the button's command string to
 * the active document.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Autodesk.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace BelviLix.Plugins.UI
{
    /// <summary>
    /// A ribbon tab with one panel and a button per command; a button sends its command to the
    /// active document.
    /// </summary>
    public class RibbonApplication
    {
        public RibbonApplication(string tabTitle, List<RibbonCommandData> commandDataList)
        {
            RibbonPanelSource panelSource = new RibbonPanelSource { Title = tabTitle };
            foreach (RibbonCommandData commandData in commandDataList)
            {
                panelSource.Items.Add(new RibbonButton { Text = commandData.Text, ShowText = true, CommandParameter = commandData.Command, CommandHandler = new CommandHandler() });
            }

            RibbonTab tab = new RibbonTab { Title = tabTitle, Id = tabTitle };
            tab.Panels.Add(new RibbonPanel { Source = panelSource });
            ComponentManager.Ribbon.Tabs.Add(tab);
        }

        private class CommandHandler : ICommand
        {
            /// <summary>
            /// No handlers are kept and CanExecute always returns true, so every button stays
            /// enabled.
            /// </summary>
            public event EventHandler CanExecuteChanged
            {
                add { }
                remove { }
            }

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public void Execute(object parameter)
            {
                // A parameter that is not a RibbonButton does nothing.
                RibbonButton button = parameter as RibbonButton;
                if (button != null)
                {
                    // The trailing space ends the command name as Enter would. The flags activate
                    // the document, leave an inactive document alone and echo the command.
                    Application.DocumentManager.MdiActiveDocument.SendStringToExecute(button.CommandParameter + " ", true, false, true);
                }
            }
        }
    }
}
