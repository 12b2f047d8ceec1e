/*
 * Shows the license and keeps Next disabled until the user accepts it. The installer's EULA path,
 * written with forward slashes, is turned into a local path under Files in the working directory.
 * A subscription on LicenseAccepted keeps CanNavigateNext equal to it.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using Keysight.SmartInstaller.Models;
using ReactiveUI;

namespace Keysight.SmartInstaller.ViewModels.Pages;

public class LicenseViewModel : PageViewModelBase
{
    private bool _licenseAccepted;
    private string _licenseText;
    private bool _canNavigateNext;

    public LicenseViewModel(InstallationContext context)
    {
        // Correct slashes for the OS (on Windows reads Files\Text\License.pdf, on Linux/Mac reads Files/Text/License.pdf)
        var eula = context.Installer.EULA.Replace('/', Path.DirectorySeparatorChar);

        // With a blank EULA, PdfPath stays null.
        if (!string.IsNullOrWhiteSpace(eula))
            PdfPath = Path.Combine(Directory.GetCurrentDirectory(), "Files", eula);
        
        // WhenAnyValue emits the initial false at once, so Next starts disabled and follows every
        // later change to the checkbox.
        this.WhenAnyValue(x => x.LicenseAccepted)
            .Subscribe(_ =>
            {
                UpdateCanNavigateNext();
            });
    }

    public bool LicenseAccepted
    {
        get => _licenseAccepted;
        set => this.RaiseAndSetIfChanged(ref _licenseAccepted, value);
    }
    public override bool CanNavigateNext
    {
        get => _canNavigateNext;
        protected set => this.RaiseAndSetIfChanged(ref _canNavigateNext, value);
    }

    private string _pdfPath;

    public string PdfPath
    {
        get => _pdfPath;
        set => this.RaiseAndSetIfChanged(ref _pdfPath, value);
    }

    public override bool CanNavigatePrevious => true;
    private void UpdateCanNavigateNext()
    {
        CanNavigateNext = LicenseAccepted;
    }
}
