using System.Collections.Generic;

namespace Velrinex.Core.Dialogs
{
    /// <summary>
    /// Base class for settings dialogs.
    /// Provides framework-independent infrastructure for managing settings.
    /// </summary>
    public abstract class SettingsDialogBase
    {
        private string _selectedCategory;
        private List<string> _categories;

        #region Abstract Methods

        /// <summary>
        /// Loads settings from storage.
        /// Must be implemented by derived classes.
        /// </summary>
        public abstract void LoadSettings();

        /// <summary>
        /// Saves settings to storage.
        /// Must be implemented by derived classes.
        /// </summary>
        public abstract void SaveSettings();

        #endregion

        #region Properties

        /// <summary>
        /// Dialog title.
        /// </summary>
        public string DialogTitle { get; set; }

        /// <summary>
        /// List of categories in the settings tree.
        /// </summary>
        public List<string> Categories
        {
            // Setting Categories to null is allowed; the next read replaces it with an empty list,
            // so the getter never returns null.
            get => _categories ?? (_categories = new List<string>());
            set => _categories = value;
        }

        /// <summary>
        /// Currently selected category.
        /// </summary>
        public string SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                // Assigning the current value again raises no OnCategoryChanged, and the field is
                // updated before the hook runs, so an override sees the new value.
                if (_selectedCategory != value)
                {
                    _selectedCategory = value;
                    OnCategoryChanged(value);
                }
            }
        }

        /// <summary>
        /// Indicates whether settings have unsaved changes.
        /// </summary>
        public bool IsDirty { get; protected set; }

        /// <summary>
        /// Indicates whether the dialog is in read-only mode.
        /// </summary>
        public bool IsReadOnly { get; set; }

        #endregion

        #region Constructor

        protected SettingsDialogBase()
        {
            _categories = new List<string>();
            IsDirty = false;
            IsReadOnly = false;
        }

        /// <summary>
        /// Chains to the parameterless constructor so the category list and both flags are
        /// initialised before the title is set.
        /// </summary>
        protected SettingsDialogBase(string dialogTitle) : this()
        {
            DialogTitle = dialogTitle;
        }

        #endregion

        #region Events

        /// <summary>
        /// Called when the selected category changes.
        /// </summary>
        protected virtual void OnCategoryChanged(string category)
        {
            // Can be overridden in derived classes
        }

        #endregion

        #region Methods

        /// <summary>
        /// Marks that settings were changed.
        /// </summary>
        protected void MarkDirty()
        {
            IsDirty = true;
        }

        /// <summary>
        /// Resets the dirty flag.
        /// </summary>
        protected void ClearDirty()
        {
            IsDirty = false;
        }

        /// <summary>
        /// Resets settings to defaults.
        /// </summary>
        public virtual void ResetToDefaults()
        {
            // The flag is cleared before loading, so a LoadSettings that calls MarkDirty leaves
            // the dialog dirty once the reset finishes.
            IsDirty = false;
            // Storage is reloaded here, not overwritten with defaults, so a derived class must
            // override this method if a reset should restore built-in values.
            LoadSettings();
        }

        /// <summary>
        /// Applies changes without closing the dialog.
        /// </summary>
        public virtual void Apply()
        {
            // In read-only mode nothing is saved and IsDirty stays as it was, so pending changes
            // still show as unsaved after Apply.
            if (!IsReadOnly)
            {
                SaveSettings();
                // The flag is cleared only after SaveSettings returns; if saving throws, IsDirty
                // stays true.
                ClearDirty();
            }
        }

        /// <summary>
        /// Cancels pending changes by clearing the dirty flag.
        /// </summary>
        public virtual void Cancel()
        {
            // Only the flag is reset; values already edited in the dialog are not reverted unless
            // a derived class overrides Cancel.
            ClearDirty();
        }

        /// <summary>
        /// Validates settings before saving.
        /// </summary>
        /// <returns>true if settings are valid, false otherwise</returns>
        public virtual bool Validate()
        {
            // With no override every settings state passes, and GetValidationErrors returns an
            // empty list to match.
            return true;
        }

        /// <summary>
        /// Gets a list of validation errors.
        /// </summary>
        /// <returns>List of error messages</returns>
        public virtual List<string> GetValidationErrors()
        {
            return new List<string>();
        }

        /// <summary>
        /// Initializes the list of categories.
        /// </summary>
        protected virtual void InitializeCategories()
        {
            // Can be overridden in derived classes
        }

        /// <summary>
        /// Gets a snapshot of current settings.
        /// </summary>
        /// <returns>Dictionary of settings snapshot</returns>
        public virtual Dictionary<string, object> GetSettingsSnapshot()
        {
            // A new empty dictionary is returned on each call, so an unoverridden snapshot holds
            // no settings.
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Restores settings from a snapshot.
        /// </summary>
        /// <param name="snapshot">Dictionary of settings snapshot</param>
        public virtual void RestoreFromSnapshot(Dictionary<string, object> snapshot)
        {
            // Can be overridden in derived classes
        }

        #endregion
    }
}
