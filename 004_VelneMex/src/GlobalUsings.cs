// Ahora (fecha y hora corregidas con el servidor) se usa en todo el programa sin importar TorleLio.
global using Ahora = TorleLio.Ahora;
