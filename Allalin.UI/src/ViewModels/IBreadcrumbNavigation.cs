/*
 * Lets a breadcrumb segment check whether its folder can be reached, then navigate there
 * asynchronously.
 */
using System.Threading.Tasks;

namespace Allalin.UI.ViewModels;

/// <summary>Navigates to a breadcrumb's folder.</summary>
public interface IBreadcrumbNavigation
{
    bool CanNavigateTo(BreadcrumbSegmentViewModel segment);
    Task NavigateToAsync(BreadcrumbSegmentViewModel segment);
}
