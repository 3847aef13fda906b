using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using MiriTo.App.ViewModels;
using MiriTo.Contracts;

namespace MiriTo.App.Dialogs;

/// <summary>
/// Pick which databases a job manages: a checkbox per database in the job's available databases,
/// a "Select all" toggle, and a "Save" that persists <see cref="JobDto.Databases"/>.
/// An empty selection is fine, so no "save at least one" guard here.
/// </summary>
public partial class SelectDatabasesDialog : ModalWindow
{
    private readonly MainViewModel _model;
    private readonly JobDto _job;
    private readonly ObservableCollection<DatabaseChoice> _databases = new();

    public SelectDatabasesDialog(MainViewModel model, JobDto job)
    {
        _model = model;
        _job = job;
        InitializeComponent();

        ServerLabel.Text = job.EngineLabel + " — " + job.Connection.Server;
        AdoptNewBox.IsChecked = job.ProtectNewDatabases;
        DatabaseList.ItemsSource = _databases;
        foreach (var db in job.AvailableDatabases)
        {
            // A database starts checked when its name is already in the job's selection; names
            // match exactly, with no case folding.
            var choice = new DatabaseChoice(db, job.Databases.Contains(db.Name));
            // Each checkbox change recounts the selection so the Save label stays current,
            // including after select-all.
            choice.PropertyChanged += OnChoiceChanged;
            _databases.Add(choice);
        }
        EmptyHint.Visibility = _databases.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateSaveLabel();
    }

    private void OnChoiceChanged(object? sender, PropertyChangedEventArgs e) => UpdateSaveLabel();

    private void UpdateSaveLabel()
    {
        var selected = _databases.Count(d => d.Selected);
        SaveButton.Content = $"Save ({selected} selected)";
    }

    private void OnToggleAll(object sender, RoutedEventArgs e)
    {
        // Select-all when anything is unchecked; otherwise clear all.
        var selectAll = _databases.Any(d => !d.Selected);
        foreach (var d in _databases) d.Selected = selectAll;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => CloseWith(false);

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        try
        {
            // Both old values are kept so a failed save can put the job back as it was; otherwise
            // the shared job object would keep an unsaved selection.
            var previousDatabases = _job.Databases;
            var previousAdopt = _job.ProtectNewDatabases;
            // Only names from the available list survive, so a saved name that is no longer
            // available is dropped from the job on save.
            _job.Databases = _databases.Where(d => d.Selected).Select(d => d.Name).ToList();
            _job.ProtectNewDatabases = AdoptNewBox.IsChecked == true;
            try { await _model.SaveJobAsync(_job); }
            catch { _job.Databases = previousDatabases; _job.ProtectNewDatabases = previousAdopt; throw; }
            CloseWith(true);
        }
        catch (Exception ex) { Shell.ReportError(ex); }
    }
}
