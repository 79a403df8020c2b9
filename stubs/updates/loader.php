{"data":[
{"app_device":"Quest_2","app_package":"loader-quest2.apk","is_kiosk":false},
{"app_device":"Pico_4","app_package":"loader-pico4.apk","is_kiosk":false},
{"app_device":"Quest_2","app_package":"kiosk-quest2.apk","is_kiosk":true}
]}
