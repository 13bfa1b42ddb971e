using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WindowsServiceTasaCambio.Modelos
{
    /// <summary>
    /// Maps to the existing TASA_CAMBIO table rather than a convention-derived table name.
    /// </summary>
    [Table("TASA_CAMBIO")]
    public class TasaCambio
    {
        [Key] // Indicar que esta propiedad es la clave primaria
        public long Id { get; set; }  // ID numérico

        /// <summary>
        /// One rate value per date; Valor is stored as decimal to avoid floating-point rounding.
        /// </summary>
        public DateTime Fecha { get; set; }  // Fecha

        public decimal Valor { get; set; }  // Valor numérico
    }
}
