# Stand-in for the flask-cors package, which moto's server imports and this machine lacks (not served
# by the registries reached here). The S3 stand-in server (moto_server) is only called by the program's
# own S3 client, never by a browser, so no CORS headers are needed: CORS() leaves the app as it is.


def CORS(app=None, *args, **kwargs):
    return app
