// Stand-in for Zorro.UI (pages, page handler, transitions, modal) and Zorro.ControllerSupport (navigation pages).
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Zorro.UI
{
    public abstract class UIPage : MonoBehaviour
    {
        private UIPageHandler _pageHandler;

        /// <summary>The handler this page sits under.</summary>
        public UIPageHandler pageHandler
        {
            get
            {
                if (_pageHandler == null) _pageHandler = GetComponentInParent<UIPageHandler>(true);
                return _pageHandler;
            }
        }

        public virtual void OnPageEnter() { }
        public virtual void OnPageExit() { }
    }

    public abstract class PageTransistion
    {
        public abstract void Transistion(UIPage from, UIPage to);
    }

    /// <summary>Hides the old page and shows the new one.</summary>
    public class SetActivePageTransistion : PageTransistion
    {
        public override void Transistion(UIPage from, UIPage to)
        {
            if (from != null) from.gameObject.SetActive(false);
            to.gameObject.SetActive(true);
        }
    }

    public interface IHaveParentPage
    {
        (UIPage, PageTransistion) GetParentPage();
    }

    /// <summary>Switches between the pages below it; the current page is the last one switched to, else the first shown one.</summary>
    public class UIPageHandler : MonoBehaviour
    {
        private UIPage _currentPage;

        public UIPage currentPage
        {
            get
            {
                if (_currentPage == null)
                    _currentPage = GetComponentsInChildren<UIPage>(true).FirstOrDefault(p => p.gameObject.activeSelf);
                return _currentPage;
            }
        }

        public T GetPage<T>() where T : UIPage => GetComponentInChildren<T>(true);

        public void TransistionToPage<T>(PageTransistion transition) where T : UIPage => TransistionToPage(GetPage<T>(), transition);

        public void TransistionToPage(UIPage page, PageTransistion transition)
        {
            if (page == null) return;
            UIPage from = currentPage;
            if (from == page) from = null;
            if (from != null) from.OnPageExit();
            transition.Transistion(from, page);
            _currentPage = page;
            page.OnPageEnter();
        }
    }
}

namespace Zorro.ControllerSupport
{
    public interface INavigationPage
    {
        GameObject GetFirstSelectedGameObject();
    }
}

namespace Zorro.UI.Modal
{
    public abstract class ModalOption { }
    public abstract class HeaderModalOption : ModalOption { }
    public abstract class ModalContentOption : ModalOption { }

    public class DefaultHeaderModalOption : HeaderModalOption
    {
        public string Title;
        public string Body;

        public DefaultHeaderModalOption(string title, string body)
        {
            Title = title;
            Body = body;
        }
    }

    public class ModalButtonsOption : ModalContentOption
    {
        public Option[] Buttons;

        public ModalButtonsOption(params Option[] buttons) { Buttons = buttons ?? new Option[0]; }

        public class Option
        {
            public string Text;
            public Action OnClicked;

            public Option(string text, Action onClicked = null)
            {
                Text = text;
                OnClicked = onClicked;
            }
        }
    }

    /// <summary>One modal at a time, on a canvas of its own: title and body texts, and a button per option that runs it and closes.</summary>
    public class Modal : MonoBehaviour
    {
        private static Modal _open;
        private Action _onClosed;

        public static bool IsOpen => _open != null;

        public static void OpenModal(HeaderModalOption headerContent, ModalContentOption bodyContent, Action onClosed = null)
        {
            CloseModal();
            GameObject go = new GameObject("Modal");
            go.AddComponent<Canvas>();
            Modal modal = go.AddComponent<Modal>();
            modal._onClosed = onClosed;
            if (headerContent is DefaultHeaderModalOption header)
            {
                AddText(go.transform, "Title", header.Title);
                AddText(go.transform, "Body", header.Body);
            }
            if (bodyContent is ModalButtonsOption buttons)
            {
                foreach (ModalButtonsOption.Option option in buttons.Buttons)
                {
                    GameObject b = new GameObject(option.Text);
                    b.transform.SetParent(go.transform, false);
                    AddText(b.transform, "Text", option.Text);
                    b.AddComponent<Button>().onClick.AddListener(() =>
                    {
                        option.OnClicked?.Invoke();
                        CloseModal();
                    });
                }
            }
            _open = modal;
        }

        public static void CloseModal()
        {
            if (_open == null) return;
            Modal modal = _open;
            _open = null;
            Destroy(modal.gameObject);
            modal._onClosed?.Invoke();
        }

        private static void AddText(Transform parent, string name, string text)
        {
            GameObject t = new GameObject(name);
            t.transform.SetParent(parent, false);
            t.AddComponent<Text>().text = text ?? string.Empty;
        }
    }
}
