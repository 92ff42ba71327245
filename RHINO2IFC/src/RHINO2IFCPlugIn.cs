/*
 * Rhino's plugin entry point: the constructor publishes the single instance, and loading shows a
 * two-second splash window without waiting for it.
 */
using System;
using System.Windows.Forms;
using Rhino;
using Rhino.PlugIns;
 
namespace RHINO2IFC
{
    public class RHINO2IFCPlugIn : PlugIn
    {
        
        public RHINO2IFCPlugIn()
        {
            Instance = this;
        }
        
        public static RHINO2IFCPlugIn Instance
        {
            get; private set;
        }
 
        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            try
            {
                var splash = new SplashForm(TimeSpan.FromSeconds(2));
                // Show is non-modal, so OnLoad returns at once while the form's own timer closes
                // it.
                splash.Show();
            }
            catch
            {
                // Splash must never block plugin loading.
            }

            return LoadReturnCode.Success;
        }
    }
}
