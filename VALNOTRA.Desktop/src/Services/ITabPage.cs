/*
 * Lets a page reset its own state when its tab is switched away.
 */
namespace VALNOTRA.Desktop.Services;

/// <summary>页被换下时收到通知，好把自己的状态复位。</summary>
public interface ITabPage
{
    void OnTabLeft();
}
