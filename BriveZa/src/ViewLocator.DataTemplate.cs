/*
 * Implements Avalonia's IDataTemplate for view models. Match reports whether a view factory can be
 * resolved for the data. Build turns a view model into a control by trying, in order: a resolved
 * view with the object set as its DataContext, an overridable fallback, and finally a missing-view
 * control. A null input yields an invalid-view text block instead. Factories come from
 * TryGetResolvedViewFactory and the s_views map.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using StaticViewLocator;

namespace BriveZa
{
    public partial class ViewLocator : IDataTemplate
    {
        private static bool TryCreateResolvedView(object instance, out Control view)
        {
            Func<Control> factory;
            // A factory that is found but null counts as no view, so Build moves on to the
            // fallback.
            if (TryGetResolvedViewFactory(instance, out factory) && factory != null)
            {
                view = factory();
                return true;
            }

            view = null;
            return false;
        }

        private static bool TryCreateViewExact(Type viewModelType, out Control view)
        {
            Func<Control> factory;
            // Only the exact runtime type is looked up, so a derived view model does not reuse its
            // base type's entry.
            if (s_views.TryGetValue(viewModelType, out factory))
            {
                view = factory();
                return true;
            }

            view = null;
            return false;
        }

        public Control Build(object param)
        {
            var type = param?.GetType();
            if (type is null)
            {
                return BuildInvalidView(param);
            }

            var resolvedView = BuildResolvedView(param);
            if (resolvedView != null)
            {
                return resolvedView;
            }

            var fallbackView = BuildFallbackView(param);
            if (fallbackView != null)
            {
                return fallbackView;
            }

            return BuildMissingView(param, type);
        }

        protected virtual Control BuildResolvedView(object param)
        {
            if (param is null)
            {
                return null;
            }

            if (!TryCreateResolvedView(param, out var view))
            {
                return null;
            }

            // The factory may return null; BuildResolvedView then returns null and Build tries the
            // fallback.
            if (view is not null)
            {
                view.DataContext = param;
            }

            return view;
        }

        protected virtual Control BuildFallbackView(object param)
        {
            // Returns null by default, so Build goes straight to BuildMissingView unless a
            // subclass overrides this.
            return null;
        }

        protected virtual Control BuildInvalidView(object param)
        {
            return new TextBlock { Text = "Invalid view model type." };
        }

        public bool Match(object data)
        {
            return MatchDataTemplate(data);
        }

        protected virtual bool MatchDataTemplate(object data)
        {
            Func<Control> factory;
            return TryGetResolvedViewFactory(data, out factory);
        }
    }
}
