//
// Stand-in for the host video editor's SDK, which no registry serves: only
// what the Dordavo property page uses.
//
using System;
using System.Windows.Forms;

namespace Sony.MediaSoftware
{
    //
    // Locked from Lock() until the returned object is disposed; nested locks
    // count.
    //
    public class HandlerLock
    {
        private int myCount;

        public bool Locked
        {
            get { return myCount > 0; }
        }

        public IDisposable Lock()
        {
            myCount++;
            return new Release(this);
        }

        private class Release : IDisposable
        {
            private HandlerLock myOwner;

            public Release(HandlerLock owner)
            {
                myOwner = owner;
            }

            public void Dispose()
            {
                if (myOwner != null)
                {
                    myOwner.myCount--;
                    myOwner = null;
                }
            }
        }
    }

    //
    // The host's base class for managed property pages: the host hands the
    // page its settings object, reads whether the page is dirty, and applies it.
    //
    public class ManagedPropertyPage : UserControl
    {
        protected HandlerLock myIgnorePageDirty = new HandlerLock();
        private bool myIsPageDirty;

        public bool IsPageDirty
        {
            get { return myIsPageDirty; }
        }

        public virtual void SetObject(object pUnk)
        {
        }

        public virtual void Apply()
        {
            myIsPageDirty = false;
        }

        protected void OnPageDirty()
        {
            if (!myIgnorePageDirty.Locked)
            {
                myIsPageDirty = true;
            }
        }
    }
}
