/*
 * Holds the command center's current state. Erase, which the constructor runs, marks the data
 * invalid and puts the state back to Init, so every new instance starts in Init.
 */
namespace Gardetix.TeldaLor.Pcsw.Card
{       
   internal sealed class StateData : DataAbstractBase
    {
        #region Variables
       private CmdCenterState myState;		
        #endregion
        #region Properties
       internal CmdCenterState State
       {
        get { return myState;}
        set { myState = value;}        
        }
        #endregion

        #region Constructors
        internal StateData()
        {
            Erase();
        }
        #endregion

        #region IDataAbstractBase Members
        internal override void Erase()
        {
            IsValid = false;
            myState = CmdCenterState.Init;
        }
        internal override string InfoString()
        {            
            return "StateData";
        }
        #endregion//IDataAbstractBase Members		
    }
}
