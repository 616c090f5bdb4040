/*
 * Wraps a dockable content object in a document view model. The content is serialized as a data
 * member and is registered with the base class when initialization runs.
 */
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using System.Runtime.Serialization;

namespace MITEVEX.Core.ViewModels.ViewModels.Documents;

[DataContract]
public abstract class DocumentViewModel<T> : DocumentViewModel where T : IDockableContent
{
    protected DocumentViewModel(T content, string title, string? iconName = null) : base(title, iconName)
    {
        Content = content;
    }

    [DataMember]
    public T Content { get; protected set; }

    protected override async Task OnInitialized()
    {
        // Registration comes before awaiting the base initialization, so it precedes whatever the
        // base step does.
        RegisterIDockableContent(Content);
        await base.OnInitialized();
    }
}
