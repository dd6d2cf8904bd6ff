using UnityEngine;

namespace TheRegulars.Phone
{
    /// <summary>A page of the app: built once into its scroll content, then shown, hidden and refreshed.</summary>
    internal interface IAppPage
    {
        string Title { get; }
        void Build(RectTransform content, AppShell shell);
        void OnShow();
        void OnHide();
        void Refresh();
    }

    /// <summary>A sheet over the page (a confirm, a picker).</summary>
    internal interface IAppSheet
    {
        string Title { get; }
        void Build(RectTransform body, AppShell shell);
        void Refresh();
        void OnClose();
    }

    /// <summary>A control made of UI objects under one root.</summary>
    internal interface IControl
    {
        RectTransform Root { get; }
    }

    internal enum TabId { Overview, Crews, Calendar, Settings }

    internal enum ButtonStyle { Primary, Secondary, Danger, Ghost }

    internal enum BannerKind { Info, Success, Warn, Danger }

    internal enum ToastKind
    {
        Info,
        Success,
        Good = Success,
        Ok = Success,
        Warn,
        Error,
        Bad = Error,
    }

    /// <summary>Tween channels of a label or control, as the ints Tween.Key takes.</summary>
    internal static class TweenChannel
    {
        internal const int Position = Tween.ChannelPosition;
        internal const int Color = Tween.ChannelColor;
        internal const int Value = Tween.ChannelCustom;
    }
}
