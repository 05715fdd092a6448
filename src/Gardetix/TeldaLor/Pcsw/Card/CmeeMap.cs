using System.Collections.Generic;



namespace Gardetix.TeldaLor.Pcsw.Card
{
/// <summary>
/// Structure for Entry of Map.
/// </summary>
public class CmeeMapEntry
{
	/// <summary>
	/// The raw +CME error number, paired with the error value shown for it.
	/// </summary>
	public int cmeeCode;
    public CmeeErrorCodes mappedValue;

    public CmeeMapEntry(int code, CmeeErrorCodes map)
    {
        this.cmeeCode = code;
        this.mappedValue = map;
    }
   
}
/// <summary>
/// Map Class to map Same Error message for different location and code 
/// e.g. 
///    location error, +CME Error will be nicer ux to show 
///    "This location can't support your service" rather than "System failure!!"
///     
/// e.g 
/// combine same error message from different error code into single one.
/// </summary>
public class CmeeMap: System.Collections.Generic.List<CmeeMapEntry>
{
    public CmeeMap() :base(){
    }
}
}
