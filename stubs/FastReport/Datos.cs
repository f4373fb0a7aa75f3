// Stand-in for FastReport (commercial report renderer, not served on NuGet):
// the report's parameters and data sources (the DataTables the program registers).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;

namespace FastReport.Data
{
    public class Parameter
    {
        public Parameter()
        {
        }

        public Parameter(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class ParameterCollection : Collection<Parameter>
    {
        public Parameter FindByName(string name)
        {
            foreach (Parameter p in this)
                if (p.Name == name) return p;
            return null;
        }
    }

    public class DataSourceBase
    {
        private List<DataRow> filas;

        public string Name { get; set; }

        // El nombre con que se registra la tabla (ReferenceName en el .frx).
        internal string Referencia;

        internal DataTable Tabla;

        internal bool Registrada;

        // Toma las filas vivas de la tabla registrada.
        public void Init()
        {
            filas = new List<DataRow>();
            if (Tabla == null) return;
            foreach (DataRow fila in Tabla.Rows)
                if (fila.RowState != DataRowState.Deleted) filas.Add(fila);
        }

        public int RowCount
        {
            get { return filas == null ? 0 : filas.Count; }
        }

        internal DataRow Fila(int indice)
        {
            return filas[indice];
        }

        internal bool Responde(string nombre)
        {
            return string.Equals(Name, nombre, StringComparison.Ordinal)
                || string.Equals(Referencia, nombre, StringComparison.Ordinal);
        }
    }
}
