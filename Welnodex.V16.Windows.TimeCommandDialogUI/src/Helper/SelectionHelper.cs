using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Linq;

namespace Welnodex.V16.Windows.TimeCommandDialogUI.Helper
{
    /// <summary>
    /// Helper Klasse für die Wochentag-Oberfläche
    /// </summary>
    internal class SelectionHelper
    {
        #region Member

        private readonly List<DayOfWeek> _workdayList;
        private readonly List<DayOfWeek> _weekendList;
        private readonly List<DayOfWeek> _allWeekdaysList = new List<DayOfWeek> 
            {DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday ,DayOfWeek.Sunday};
        #endregion

        #region Constructor

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="firstDayOfWeek">Die Wochentage, die Arbeitstage, bzw. das Wochenende sein sollen,
        /// vom Muster der Systemlandeinstellung </param>
        public SelectionHelper(int firstDayOfWeek)
        {
            // Both lists are derived from one start day, so workdays and weekend always cover all
            // seven days without overlap.
            _workdayList = WorkdayList(firstDayOfWeek); 
            _weekendList = WeekendList(firstDayOfWeek);
        }
        #endregion

        #region Methods for Selection Change

        /// <summary>
        /// Handelt die Änderungen für jede Wochentagsauswahl
        /// </summary>
        /// <param name="listbox">aktuelles Wochentag-Listbox</param>
        /// <param name="deselect">true: es soll eine Selektion aufgehoben werden, false: es soll eine Selektion
        /// durchgeführt werden</param>
        internal void HandleAllWeekdaySelection(ListBox listbox, bool deselect)
        {
            HandleWeekdaySelection(listbox, _allWeekdaysList, deselect);
        }

        /// <summary>
        /// Handelt die Änderungen für die Werktagsauswahl
        /// </summary>
        /// <param name="listbox">aktuelles Wochentag-Listbox</param>
        /// <param name="deselect">true: es soll eine Selektion aufgehoben werden, false: es soll eine Selektion
        /// durchgeführt werden</param>
        internal void HandleWorkdaySelection(ListBox listbox, bool deselect)
        {
            HandleWeekdaySelection(listbox, _workdayList, deselect);
        }

        /// <summary>
        /// Handelt die Änderungen für die Wochenendauswahl
        /// </summary>
        /// <param name="listbox">aktuelles Wochentag-Listbox</param>
        /// <param name="deselect">true: es soll eine Selektion aufgehoben werden, false: es soll eine Selektion
        /// durchgeführt werden</param>
        internal void HandleWeekendSelection(ListBox listbox, bool deselect)
        {
            HandleWeekdaySelection(listbox, _weekendList, deselect);
        }

        /// <summary>
        /// Selektiert bzw. Deselektiert die in der Liste von Wochentagen enthaltenen Wochentage
        /// </summary>
        /// <param name="listbox">aktuelles Wochentag-Listbox</param>
        /// <param name="weekdaysList">Liste von Tagen, die selektiert bzw. deselektiert werden sollen (je nach dem was gerade gewünscht ist)</param>
        /// <param name="deselect">true: es soll eine Selektion aufgehoben werden, false: es soll eine Selektion
        /// durchgeführt werden</param>
        internal void HandleWeekdaySelection(ListBox listbox, List<DayOfWeek> weekdaysList, bool deselect)
        {
            // https://stackoverflow.com/questions/3669970/compare-two-listt-objects-for-equality-ignoring-order
            if (listbox.SelectedItems.Cast<DayOfWeek>().OrderBy(x => x).SequenceEqual(weekdaysList.OrderBy(x => x)))
            {
                if (deselect)
                {
                    foreach (var day in weekdaysList)
                    {
                        RemoveWeekdayFromListBoxselectedItems(listbox, day);
                    }
                }
            }
            else
            {
                // The old selection is cleared first, so the group is never mixed with days chosen
                // earlier.
                listbox.SelectedItems.Clear();
                foreach (var day in weekdaysList)
                {
                    AddWeekdayToListboxSelectedItems(listbox, day);
                }
            }
        }

        /// <summary>
        /// Prüft welche Button mit der ausgewählten Wochtagsliste übereinstimmen und selektiert diese
        /// </summary>
        /// <param name="btnAllWeekDays">Button für Alle Wochentage</param>
        /// <param name="btnWorkdays">Button für die Werktage</param>
        /// <param name="btnWeekend">Button für das Wochenende</param>
        /// <param name="weekdays">Die zu vergleichende Wochtagsliste</param>
        internal void UpdateDayButtonState(ToggleButton btnAllWeekDays, ToggleButton btnWorkdays, ToggleButton btnWeekend, List<DayOfWeek> weekdays)
        {
            // Checked in this order, so at most one button is checked, and none when the days
            // match no group.
            if (weekdays.OrderBy(x => x).SequenceEqual(_allWeekdaysList.OrderBy(x => x)))
            {
                btnAllWeekDays.IsChecked = true;
                btnWorkdays.IsChecked = false;
                btnWeekend.IsChecked = false;
            }
            else if (weekdays.OrderBy(x => x).SequenceEqual(_workdayList.OrderBy(x => x)))
            {
                btnAllWeekDays.IsChecked = false;
                btnWorkdays.IsChecked = true;
                btnWeekend.IsChecked = false;
            }
            else if (weekdays.OrderBy(x => x).SequenceEqual(_weekendList.OrderBy(x => x)))
            {
                btnAllWeekDays.IsChecked = false;
                btnWorkdays.IsChecked = false;
                btnWeekend.IsChecked = true;
            }
            else
            {
                btnAllWeekDays.IsChecked = false;
                btnWorkdays.IsChecked = false;
                btnWeekend.IsChecked = false;
            }
        }
        #endregion

        #region Helper Methods for WeekDays and Workdays

        /// <summary>
        /// Fügt den Wochentag in die Liste der selektierten Wochentage 
        /// </summary>
        /// <param name="listbox">aktuelles Wochentag-Listbox</param>
        /// <param name="day">Wochentag</param>
        private void AddWeekdayToListboxSelectedItems(ListBox listbox, DayOfWeek day)
        {
            // The check prevents adding the same day twice to the selection.
            if (!listbox.SelectedItems.Contains(day))
            {
                listbox.SelectedItems.Add(day);
            }
        }

        /// <summary>
        /// Entfernt den Wochentag aus der Liste der selektierten Wochentage 
        /// </summary>
        /// <param name="listbox">aktuelles Wochentag-Listbox</param>
        /// <param name="day">Wochentag</param>
        private void RemoveWeekdayFromListBoxselectedItems(ListBox listbox, DayOfWeek day)
        {
            if (listbox.SelectedItems.Contains(day))
            {
                listbox.SelectedItems.Remove(day);
            }
        }

        /// <summary>
        /// Generiert die Liste der Wochenendtage entsprechend der Systemlandeinstellung
        /// </summary>
        /// <param name="firstDayOfWeek">der erste Wochentage, der für das Wochenende benutz wird vom Muster der Systemlandeinstellung </param>
        /// <returns>Liste von Wochentagen</returns>
        private List<DayOfWeek> WeekendList(int firstDayOfWeek)
        {
            List<DayOfWeek> weekendDays = new List<DayOfWeek>();

            // Walks backwards from the first workday, so with Monday (1) the weekend is Sunday (0)
            // and then Saturday (6).
            for (int i = 0; i < 2; i++) // 2 Tage Wochenende
            {
                // Below 0 wraps to 6, staying inside the DayOfWeek range 0–6.
                if (--firstDayOfWeek < 0) // Wochentage von rechts im Array addieren
                {
                    firstDayOfWeek = 6;
                }

                weekendDays.Add((DayOfWeek)firstDayOfWeek); // DayOfWeek Enum 0-6
            }
            return weekendDays;
        }

        /// <summary>
        /// Generiert die Liste der Werktage entsprechend der Systemlandeinstellung
        /// </summary>
        /// <param name="firstDayOfWeek">der erste Wochentage, der für den Werktag benutzt wird vom Muster der Systemlandeinstellung </param>
        /// <returns>Liste von Wochentagen</returns>
        private List<DayOfWeek> WorkdayList(int firstDayOfWeek)
        {
            List<DayOfWeek> workingDays = new List<DayOfWeek>();

            // Walks forwards five days, so with Monday (1) the workdays are Monday to Friday
            // (1–5).
            for (int i = 0; i < 5; i++) // 5 Tage die eine Arbeitswoche darstellen
            {
                workingDays.Add((DayOfWeek)firstDayOfWeek); // DayOfWeek Enum 0-6

                // Above 6 wraps to 0, so a start of Wednesday (3) gives 3, 4, 5, 6, 0.
                if (++firstDayOfWeek > 6) // Wochentage von links im Array addieren
                {
                    firstDayOfWeek = 0;
                }
            }
            return workingDays;
        }
        #endregion
    }
}
