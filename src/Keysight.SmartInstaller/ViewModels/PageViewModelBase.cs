/*
 * Base class for the wizard pages. It provides the navigation flags the main window binds its
 * commands to, a Display flag, and three state flags. Activating a page sets On and clears
 * Visited, and deactivating it sets Visited. Before starts true and is not changed here.
 */
using ReactiveUI;
using System;
using System.Reactive.Disposables;

namespace Keysight.SmartInstaller.ViewModels
{
    public abstract class PageViewModelBase : ViewModelBase, IActivatableViewModel
    {
        private bool _on;
        private bool _visited;
        private bool _before = true;

        public ViewModelActivator Activator { get; }

        public virtual bool CanNavigateNext { get; protected set; }

        /// <summary>
        /// Going back is off unless a page overrides this.
        /// </summary>
        public virtual bool CanNavigatePrevious => false;

        public virtual bool Display { get; protected set; } = true;

        public bool Before
        {
            get { return _before; }
            set { this.RaiseAndSetIfChanged(ref _before, value); }
        }

        public bool On
        {
            get { return _on; }
            set { this.RaiseAndSetIfChanged(ref _on, value); }
        }

        public bool Visited
        {
            get { return _visited; }
            set { this.RaiseAndSetIfChanged(ref _visited, value); }
        }

        /// <summary>
        /// For example, OptionsViewModel gives "Options".
        /// </summary>
        public virtual string PageName => GetType().Name.Replace("ViewModel", "");

        protected PageViewModelBase()
        {
            Activator = new ViewModelActivator();

            this.WhenActivated(disposables =>
            {
                On = true;
                Visited = false;
                Disposable
                    .Create(() =>
                    {
                        Visited = true;
                    })
                    .DisposeWith(disposables);
            });
        }
    }
}
