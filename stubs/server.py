#!/usr/bin/env python3
"""Stand-in for the talbera REST server and the IP location service; all in memory.
Start: python3 stubs/server.py [port]   (default 8080, on 127.0.0.1; any path under any host)"""
import json, math, secrets, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

# nombre, lat, lon, nivel (µg/m³)
ESTACIONES = [("Burjassot", 39.5092, -0.4128, 18.0), ("Sagunt", 39.6797, -0.2784, 24.5),
              ("Alzira", 39.1517, -0.4351, 12.0), ("Madrid", 40.4168, -3.7038, 31.0)]
VENTILACION = {"reposo": 0.5, "caminar": 1.4, "correr": 3.2, "bici": 2.3}  # m³/h
UBICACION = {"status": "success", "lat": 39.5027, "lon": -0.4406, "city": "Paterna"}
usuarios, sesiones = {}, {}


def km(lat1, lon1, lat2, lon2):
    f1, f2 = math.radians(lat1), math.radians(lat2)
    a = math.sin((f2 - f1) / 2) ** 2 + math.cos(f1) * math.cos(f2) * math.sin(math.radians(lon2 - lon1) / 2) ** 2
    return 2 * 6371 * math.asin(math.sqrt(a))


def cercanas(lat, lon):
    return sorted(({"nombre": n, "dist_km": round(km(lat, lon, a, o), 2), "nivel": v} for n, a, o, v in ESTACIONES),
                  key=lambda e: e["dist_km"])


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.responder({})

    def do_POST(self):
        self.responder(json.loads(self.rfile.read(int(self.headers["Content-Length"]))))

    def responder(self, b):
        try:
            r = self.atender(self.path.split("?")[0].rstrip("/").rsplit("/", 1)[-1], b)
        except ValueError as e:
            r = {"ok": False, "error": str(e)}
        self.send_response(200)
        self.end_headers()
        self.wfile.write(json.dumps(r).encode())

    def atender(self, ep, b):
        if ep == "json":
            return UBICACION
        if ep == "registro.php":
            if not b.get("email") or not b.get("clave"):
                raise ValueError("Faltan email o clave")
            if b["email"] in usuarios:
                raise ValueError("Email ya registrado")
            usuarios[b["email"]] = {"clave": b["clave"], "nombre": b.get("nombre") or "", "historial": []}
            return {"ok": True}
        if ep == "login.php":
            u = usuarios.get(b.get("email"))
            if u is None or u["clave"] != b.get("clave"):
                raise ValueError("Email o clave incorrectos")
            token = secrets.token_hex(16)
            sesiones[token] = b["email"]
            return {"ok": True, "token": token, **({"nombre": u["nombre"]} if u["nombre"] else {})}
        if ep == "estaciones_cerca.php":
            return {"ok": True, "estaciones": [e for e in cercanas(b["lat"], b["lon"]) if e["dist_km"] <= b["radio_km"]]}
        email = sesiones.get(self.headers.get("X-Zalvitro-Token"))
        if email is None:
            raise ValueError("Sesión no válida")
        u = usuarios[email]
        if ep == "perfil.php":
            u["nombre"] = b.get("nombre", u["nombre"])
            return {"ok": True, "perfil": {"email": email, "nombre": u["nombre"]}}
        if ep == "dosis.php":
            if b.get("actividad") not in VENTILACION:
                raise ValueError("Actividad desconocida")
            e = cercanas(b["lat"], b["lon"])[0]
            item = {"dosis": round(e["nivel"] * VENTILACION[b["actividad"]] * b["dur_seg"] / 3600, 3), "unidad": "µg",
                    "estacion": e["nombre"], "actividad": b["actividad"], "dur_seg": b["dur_seg"],
                    "fecha": time.strftime("%Y-%m-%d %H:%M")}
            u["historial"].append(item)
            return {"ok": True, **item}
        if ep == "historial.php":
            return {"ok": True, "historial": u["historial"]}
        raise ValueError("Ruta desconocida")


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8080), Handler).serve_forever()
