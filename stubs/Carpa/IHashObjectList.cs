// Stand-in for the Carpa page framework: a list of records is any IList<IHashObject>, so that a
// posted array of records (a HashObject[]) serves the program's casts to object[] and to IHashObjectList.
global using IHashObjectList = System.Collections.Generic.IList<Carpa.Web.Script.IHashObject>;
