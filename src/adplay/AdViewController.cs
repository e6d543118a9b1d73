/*
 * Base for ad view controllers: subclasses supply show, hide, load and close behaviour, while this
 * class drives activation. Active and Deactive first show or hide the view, then await each
 * ActiveStateChanged handler in turn, then return the subclass hook result. The ad context passed
 * in at construction gives subclasses the SDK command interface through the mediator. Dispose
 * drops the context and every handler.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using DraleRel.shared;
using Windows.UI.Xaml;

namespace DraleRel.adplay {
	abstract class AdViewController : IDisposable {
		/// <summary>
		/// Set once in the constructor and cleared by Dispose; getSdkInterface and getAdContext
		/// read it.
		/// </summary>
		private AdContext adContext;

		/**
     * This delegate will be called once the active state changed
     */
		public delegate Task<bool> ActiveStateChangedDelegate(object sender, ActiveState e);
		public ActiveStateChangedDelegate ActiveStateChanged;


		/**
     * Show the ad content view
     */
		protected abstract void show();

		/**
     * hide the ad content view (probably remove it from visual tree)
     *
     */
		protected abstract void hide();

		/**
     *  Unique name for this view controller
     */
		public abstract string Tag();

		/**
     * Method will be called when Player closed its-self
     * Use it for needs middleware some resources
     * return true if close could be done, or false otherwise
     *
     * We block thread until this function would finished
     * So think about deadlocks
     */
		public abstract Task<bool> RequestClose();


		public AdViewController(AdContext adContext) {
			this.adContext = adContext;
		}

		public virtual void Dispose() {
			this.adContext = null;
			this.ActiveStateChanged = null;
		}
		/**
     * Make view active and notify all observers
     */
		public async Task<bool> Active() {
			this.show();
			if (this.ActiveStateChanged != null) {
				// Handlers are awaited one by one in subscription order, so a slow handler delays
				// the next; their bool results are ignored.
				foreach (ActiveStateChangedDelegate dlg in this.ActiveStateChanged.GetInvocationList().
					Cast<ActiveStateChangedDelegate>()) {
					await dlg(this, new ActiveState(true));
				}
			}

			// The return value comes only from activeView, which is true unless a subclass
			// overrides it.
			return this.activeView();
		}

		/**
     * Deactive view
     */
		public async Task<bool> Deactive() {
			// Hiding happens before any handler is told, so handlers see the view already hidden.
			this.hide();
			if (this.ActiveStateChanged != null) {
				foreach (ActiveStateChangedDelegate dlg in this.ActiveStateChanged.GetInvocationList().
					Cast<ActiveStateChangedDelegate>()) {
					await dlg(this, new ActiveState(false));
				}
			}

			return this.deactiveView();
		}

		/**
     * Load ad
     */
		public abstract Task<bool> Load(AdBundle ad, TimeSpan timeout);

		/**
     * Return true if need reload after panic
     */
		public abstract bool IsNeedReload();

		/**
     * Get Platform view element
     */
		public abstract UIElement GetView();

		/**
     * Get completion task for this controller
     */
		public abstract Task<bool> GetCompletionTask();

		/** You can override this method if need notify your internal some event, that view is deactived;
       Return true if complete can be done, or false otherwise */
		protected virtual bool deactiveView() { return true; }

		/** You can override this method if need notify your internal some event, that view is actived;
       Return true if complete can be done, or false otherwise */
		protected virtual bool activeView() { return true; }

		/** You can override this function if Player have "Pause" state */
		public virtual bool Pause() {
			return true;
		}

		/** You can override this function if Player have "Pause" state */
		public virtual bool ContinuePlay() {
			return true;
		}

		protected ISDKCommandInterface getSdkInterface() {
			// Goes through the context's mediator, so it needs the context that Dispose sets to
			// null.
			return adContext.APIMediator.SDKInterface;
		}

		protected AdContext getAdContext(){
			return this.adContext;
		}
	}

}
